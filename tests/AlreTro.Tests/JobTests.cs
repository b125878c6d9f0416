using System.IO;
using System.Linq;
using Xunit;

namespace AlreTro.Tests
{
    // One test per job of the README: the program run as a user runs it, on real input.
    public class JobTests
    {
        [Fact]
        public void Link_KeepsWhatTheRootsReachAndRemovesTheRest()
        {
            var result = Linker.Link("--include-unity-root-assembly=Game.dll", "--unity-root-strategy=RootMonoBehaviours", "-x", Path.Combine(Linker.Example, "link.xml")).Succeeded();

            var game = result.Members("Game.dll");
            Assert.Contains("Game.Player::Update", game);
            Assert.Contains("Game.UsedHelper::Scale", game);
            Assert.Contains("Game.SaveSystem", game);
            Assert.Contains("Game.KeptByLinkXml::Hello", game);
            Assert.DoesNotContain("Game.UnusedHelper", game);
            Assert.DoesNotContain("Game.UsedHelper::NeverCalled", game);
            Assert.Contains("UnityEngine.MonoBehaviour", result.Members("UnityEngine.CoreModule.dll"));
        }
    }
}
