/*
 * Checks window behaviour that reaches outside the form: the display-power request made while in
 * fullscreen, and closing to the tray while the stopwatch runs. Power flags are read from
 * libodakpower.so through P/Invoke.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Xunit;

namespace OdakYKS.Tests
{
    public class WindowTests
    {
        /// <summary>
        /// PowerRequest passes the flags returned for a call with 0 straight back, so reading them
        /// does not leave 0 set.
        /// </summary>
        [DllImport("libodakpower.so")] static extern uint SetThreadExecutionState(uint flags);
        /// <summary>The display-power flags that the program asked for last.</summary>
        static uint PowerRequest() { uint flags = SetThreadExecutionState(0); SetThreadExecutionState(flags); return flags; }

        [Fact]
        public void Fullscreen_hides_the_bars_keeps_the_display_on_and_its_close_button_brings_them_back() => App.Run(a => {
            a.Click("BtnFullscreen");
            Assert.False(a.Get<Panel>("TopBar").Visible); Assert.False(a.Get<Panel>("BottomNav").Visible); Assert.True(a.Get<Button>("BtnFsClose").Visible);
            // 0x80000002 is ES_CONTINUOUS with ES_DISPLAY_REQUIRED, which keeps the display on.
            // Closing fullscreen leaves ES_CONTINUOUS alone, which drops the request.
            Assert.Equal(0x80000002u, PowerRequest());
            a.Click("BtnFsClose");
            Assert.True(a.Get<Panel>("TopBar").Visible); Assert.True(a.Get<Panel>("BottomNav").Visible); Assert.False(a.Get<Button>("BtnFsClose").Visible);
            Assert.Equal(0x80000000u, PowerRequest());
        });

        [Fact]
        public void Closing_while_the_stopwatch_runs_hides_to_the_tray_and_a_real_close_writes_the_store() => App.Run(a => {
            // Closing while the timer runs hides the form instead of disposing it, and the clock
            // keeps moving past 30 seconds while hidden.
            a.RunFor(30); a.Form.Close(); App.Pump(100);
            Assert.False(a.Form.Visible); Assert.False(a.Form.IsDisposed); Assert.Equal("running", a.Get<string>("TimerStatus"));
            App.Until(() => a.Get<Label>("LblClock").Text != "00:00:30");
            // After Finish, fullscreen is left on and the store file is deleted. Restart's real
            // close must therefore write the session again and clear the display request.
            a.Form.Show(); a.Click("BtnFinish"); a.Click("BtnFullscreen");
            System.IO.File.Delete(a.StoreFile);
            a.Restart();
            Assert.Equal(0x80000000u, PowerRequest());
            Assert.True(System.Convert.ToInt64(Assert.Single(a.Sessions)["durationSec"]) >= 31);
        });
    }
}
