// Input assembly for AlreTro's tests: each type is one case a test links.
namespace Cases
{
    public class Root
    {
        public static void Main()
        {
        }
    }
}
