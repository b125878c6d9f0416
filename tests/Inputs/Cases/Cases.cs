// Input assembly for AlreTro's tests: each type is one case a test links.
namespace Cases
{
    public class Root
    {
        public static void Main()
        {
        }
    }

    // Kept only by the link.xml embedded in this assembly (Preserve.xml).
    public class KeptByResource
    {
        public void Hello()
        {
        }
    }

    public class Calls
    {
        public static int Answer()
        {
            return 42;
        }

        public static int Call()
        {
            return Answer();
        }
    }

    // Reader.Read's call to the getter can become a load of Getters' private backing field.
    public class Getters
    {
        public int Value { get; } = 7;
    }

    public static class Reader
    {
        public static int Read(Getters getters)
        {
            return getters.Value;
        }
    }
}

namespace NUnit.Framework
{
    public class TestAttribute : System.Attribute
    {
    }
}

namespace Cases
{
    // Its [Test] method is a root when the assembly references nunit.framework.
    public class GameTests
    {
        [NUnit.Framework.Test]
        public void Runs()
        {
        }

        public void Helper()
        {
        }
    }
}
