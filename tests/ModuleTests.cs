using System.Linq;
using Celeste;
using Celeste.Mod.AbandonedFactoryHelper;
using Xunit;

namespace AbandonedFactoryHelper.Tests {
    public class ModuleTests {
        const string Room = "room a 0 0 320 184\nsolid 0 168 320 16\nspawn 16 168\n";

        [Fact]
        public void FreshStartShowsTheVignetteWhoseSkipLoadsTheLevel() {
            Play.Run("area factory/LANTEVO/factory normal fresh\n" + Room +
                "input\n600\n1 pause\n5\n1 down\n5\n1 confirm\n120\n");
            Assert.Contains("text page: The road ends at the edge of the valley.", Trace.Lines);
            Assert.Contains("menu Skip", Trace.Lines);
            Assert.Contains("room a", Trace.Lines);
            Assert.NotNull(Host.Player);
        }

        [Fact]
        public void OtherStartsGoStraightToTheLevel() {
            Play.Run("area factory/LANTEVO/factory normal save\n" + Room + "input\n2\n");
            Assert.DoesNotContain(Trace.Lines, l => l.StartsWith("text page:"));
            Assert.Equal("room a", Trace.Lines.First(l => l.StartsWith("room")));
            Assert.NotNull(Host.Player);
        }
    }
}
