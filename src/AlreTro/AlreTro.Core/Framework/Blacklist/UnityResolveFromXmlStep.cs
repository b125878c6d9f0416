/*
 * Reads linker XML descriptors with Unity attributes added on top of the base resolver. Assembly
 * entries may be deferred until references are loaded, tolerated when missing, or flagged as
 * Windows Runtime. Type entries may record a type as serialized, and method entries may stub
 * methods instead of handing them to the base. Every boolean attribute goes through
 * ParseBoolAttributeValue, and the results are written to the UnityAnnotationStore of the LorvoMex
 * context.
 */
using System;
using System.Xml.XPath;
using Mono.Cecil;
using Mono.Linker;
using Mono.Linker.Steps;

namespace AlreTro.Steps.Blacklist
{
    public class UnityResolveFromXmlStep : ResolveFromXmlStep
    {
        static readonly string _windowsruntime    = "windowsruntime";
        static readonly string _ignoreIfMissing = "ignoreIfMissing";
        static readonly string _ignoreIfUnreferenced = "ignoreIfUnreferenced";
        static readonly string _stub = "stub";
        const string SerializedAttributeName      = "serialized";

        /// <summary>
        /// Set only by the file-path constructor; when null, the missing-assembly message leaves
        /// out the link file name.
        /// </summary>
        private string _file;
        /// <summary>
        /// Set only by the second constructor; when true, ignoreIfUnreferenced is not checked and
        /// every listed assembly is processed at once.
        /// </summary>
        private bool   _forceIncludeEvenIfUnreferenced;
        /// <summary>
        /// Becomes true the first time this step re-queues itself, so it is added to the pipeline
        /// again at most once.
        /// </summary>
        private bool   _processingWasDeferred;

        public UnityResolveFromXmlStep(string file) : base(new XPathDocument(file), file)
        {
            _file = file;
        }

        public UnityResolveFromXmlStep(XPathDocument document, string xmlDocumentLocation, bool forceInclude) : base(document, xmlDocumentLocation)
        {
            _forceIncludeEvenIfUnreferenced = forceInclude;
        }

        /// <summary>
        /// Hides the base Context behind a cast, so using this step outside a LorvoMex context
        /// throws InvalidCastException on first access.
        /// </summary>
        new public LorvoMex Context
        {
            get { return (LorvoMex)base.Context; }
        }

        public UnityAnnotationStore Annotations => Context.Annotations;

        /// <summary>
        /// Used for descriptors embedded in an assembly; the base gets a label made from the
        /// assembly's simple name and the resource name.
        /// </summary>
        public UnityResolveFromXmlStep(XPathDocument document, string resourceName, AssemblyDefinition resourceAssembly) : base(document, resourceName, resourceAssembly, $"{resourceAssembly.Name.Name} Resource: {resourceName}")
        {
        }

        protected override void ProcessAssemblies(LinkContext context, XPathNodeIterator iterator)
        {
            while (iterator.MoveNext())
            {
                var name = GetAssemblyName(iterator.Current);
                try
                {
                    // Entries with ignoreIfUnreferenced are handled in two rounds. On the first
                    // such entry the step adds itself again after LoadReferencesStep and skips
                    // that entry. Once the flag is set, such entries are processed only if the
                    // context already holds an assembly with that name, and skipped otherwise.
                    if (!_forceIncludeEvenIfUnreferenced)
                    {
                        if (GetIgnoreIfUnreferenced(iterator.Current))
                        {
                            if (!_processingWasDeferred)
                            {
                                Context.Pipeline.AddStepAfter(typeof(LoadReferencesStep), this);
                                _processingWasDeferred = true;
                                continue;
                            }
                            else if (!Context.HasAssembly(name.Name))
                            {
                                continue;
                            }
                        }
                    }

                    // A null result from GetAssembly skips the entry without error.
                    var assemblyDef = GetAssembly(context, name);
                    if (assemblyDef != null)
                        ProcessAssembly(assemblyDef, iterator);
                }
                catch (AssemblyResolutionException ex)
                {
                    // A missing assembly is tolerated only with ignoreIfMissing; otherwise it
                    // becomes an XmlResolutionException that wraps the original error.
                    if (!GetIgnoreIfMissing(iterator.Current))
                    {
                        string msg = _file == null
                                        ? $"Unable to find the file for the assembly named '{name}'. Should this assembly be in the project? Use the 'ignoreIfMissing=\"1\"' attribute if this assembly may not always exist."
                                        : $"Unable to find the file for the assembly named '{name}' specified in link file '{_file}'. Should this assembly be in the project? Use the 'ignoreIfMissing=\"1\"' attribute if this assembly may not always exist.";
                        throw new XmlResolutionException(msg, ex);
                    }
                }
            }
        }

        private static bool GetIgnoreIfMissing(XPathNavigator nav)
        {
            return ParseBoolAttributeValue(GetAttribute(nav, _ignoreIfMissing));
        }

        static bool GetIgnoreIfUnreferenced(XPathNavigator nav)
        {
            return ParseBoolAttributeValue(GetAttribute(nav, _ignoreIfUnreferenced));
        }

        protected override void ProcessType(TypeDefinition type, XPathNavigator nav)
        {
            // The serialized flag is recorded in addition to the base handling of the type, not in
            // place of it.
            if (ParseBoolAttributeValue(GetAttribute(nav, SerializedAttributeName)))
                Annotations.AddSerializedType(type);

            base.ProcessType(type, nav);
        }

        protected override void ProcessMethod(TypeDefinition type, XPathNodeIterator iterator)
        {
            var stubAttributeValue = GetAttribute(iterator.Current, _stub);
            // Parsed without regard to case, so stub="force" gives StubAction.Force. A missing or
            // empty attribute means None and leaves the method to the base, and an unknown name
            // makes Enum.Parse throw.
            var stub = !string.IsNullOrEmpty(stubAttributeValue) ? (StubAction) Enum.Parse(typeof(StubAction), stubAttributeValue, true) : StubAction.None;
            if (stub == StubAction.None)
                base.ProcessMethod(type, iterator);
            else
                ProcessStubbedMethod(type, iterator, stub);
        }

        void ProcessStubbedMethod(TypeDefinition type, XPathNodeIterator iterator, StubAction stub)
        {
            // Both lookups run, so a method can match by signature and by name. Each match is
            // stubbed, and a signature that does not resolve is only recorded as an unresolve
            // marker.
            string signature = GetSignature(iterator.Current);
            if (!string.IsNullOrEmpty(signature))
            {
                MethodDefinition method = GetMethod(type, signature);
                if (method != null)
                    Annotations.SetStubbed(method, stub);
                else
                    AddUnresolveMarker($"T: {type}; M: {signature}");
            }

            string name = GetAttribute(iterator.Current, "name");
            // Name matching stubs every overload with that name.
            if (!string.IsNullOrEmpty(name) && type.HasMethods)
            {
                foreach (MethodDefinition meth in type.Methods)
                    if (meth.Name == name)
                        Annotations.SetStubbed(meth, stub);
            }
        }

        protected override AssemblyNameReference GetAssemblyName(XPathNavigator nav)
        {
            var assemblyName = base.GetAssemblyName(nav);
            assemblyName.IsWindowsRuntime = ParseBoolAttributeValue(GetAttribute(nav, _windowsruntime));

            return assemblyName;
        }

        public override string ToString()
        {
            return $"Unity{base.ToString()}";
        }

        static private bool ParseBoolAttributeValue(string value)
        {
            // Examples: null or empty gives false, "TRUE" gives true, "0" gives false and "2"
            // gives true. " False " gives false through bool.TryParse, which ignores surrounding
            // white space, and "yes" throws ArgumentException.
            if (string.IsNullOrEmpty(value))
                return false;

            if (string.Equals(value, bool.TrueString, StringComparison.CurrentCultureIgnoreCase))
                return true;

            int intValue;
            if (int.TryParse(value, out intValue))
                return intValue != 0;

            bool boolValue;
            if (bool.TryParse(value, out boolValue))
                return boolValue;

            throw new ArgumentException($"Unable to parse bool value from : `{value}`");
        }
    }
}
