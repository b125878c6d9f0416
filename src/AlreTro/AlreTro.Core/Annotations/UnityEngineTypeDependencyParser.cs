/*
 * Names the rule sets, with Conservative as the zero default.
 */
using System.Xml.XPath;
using Mono.Cecil;
using MethodBody = Mono.Cecil.Cil.MethodBody;

namespace AlreTro
{
    public enum RuleSet
    {
        Conservative = 0,
        Aggressive,
        Experimental,
    }
}
