using System.Linq;
using Obrabex.Sdx.Common;
using Obrabex.SystemTray.Forms;
using Xunit;

namespace Obrabex.SystemTray.Tests
{
    [Collection("tray")]
    public class StartTests
    {
        private readonly TrayFixture _tray;

        public StartTests(TrayFixture tray)
        {
            _tray = tray;
        }

        [Fact]
        public void TrayServesIpcAndRefusesASecondInstance()
        {
            Assert.False(new ClientServices().Session.IsUserSignedIn());

            var second = TrayFixture.StartTray("");
            Assert.True(second.WaitForExit(20000), "a second tray kept running");
            Assert.Equal(0, second.ExitCode);
            Assert.True(new ClientServices().IsTrayRunning());
        }

        [Fact]
        public void ShowFromASecondStartOpensTheWelcomeScreen()
        {
            var second = TrayFixture.StartTray("/show");
            Assert.True(second.WaitForExit(20000));
            var welcome = _tray.FindForm<WelcomeScreen>();
            Assert.True(Program.ShowingWelcome);
            _tray.OnUi(() => { welcome.Close(); return 0; });
            Assert.False(Program.ShowingWelcome);
        }
    }
}
