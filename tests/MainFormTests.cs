using System.Windows.Forms;
using Xunit;

namespace Seal.Tests
{
    public class MainFormTests
    {
        [Fact]
        public void MainWindowConnectsShowsTheDeviceAndRefusesABadApnName()
        {
            // The device starts with no firmware option chosen, as Device.Connect leaves it.
            Device.Write(5, 0);
            int[] name = Device.Read(304, 32);
            using (MainForm form = new MainForm())
            {
                form.Show();
                // Auto search is turned off so that connect uses the typed port.
                control<CheckBox>(form, "autoSearch").Checked = false;
                control<TextBox>(form, "port").Text = Device.Port;
                control<Button>(form, "connect").PerformClick();
                Assert.Contains("IMEI: 356938035643809", control<Label>(form, "status").Text);
                Assert.Contains("ICCID: 89390100002512345678", control<Label>(form, "status").Text);
                Assert.True(control<Button>(form, "option").Enabled);

                // Bad names are refused before anything is written; the block at 304 is checked
                // unchanged below.
                control<TextBox>(form, "apnName").Text = "bad name";
                control<Button>(form, "write").PerformClick();
                Assert.Equal("Invalid APN name", control<Label>(form, "status").Text);
                control<TextBox>(form, "apnName").Text = "iot.myboat";
                control<TextBox>(form, "apnUserName").Text = "boat&co";
                control<Button>(form, "write").PerformClick();
                Assert.Equal("Invalid user name", control<Label>(form, "status").Text);
                Assert.Equal(name, Device.Read(304, 32));

                control<Button>(form, "disconnect").PerformClick();
                Assert.False(control<Button>(form, "read").Enabled);
                form.Close();
            }
        }

        static T control<T>(Form form, string name) where T : Control
        {
            // Find searches nested controls too; [0] throws when no control has the name.
            return (T)form.Controls.Find(name, true)[0];
        }
    }
}
