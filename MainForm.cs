using System;
using System.Drawing;
using System.Windows.Forms;
using Seal.Properties;
using Seal.Target;

namespace Seal
{
	/// <summary>
	/// One window: connect to a target over a serial port, show its identity, then read or write
	/// its GSM APN settings.
	/// </summary>
	public class MainForm : Form
	{
		TargetConnection _connection;

		CheckBox _autoSearch = new CheckBox { Name = "autoSearch", Text = "Search the ports" };
		TextBox _port = new TextBox { Name = "port" };
		Button _connect = new Button { Name = "connect", Text = "Connect" };
		Button _disconnect = new Button { Name = "disconnect", Text = "Disconnect" };
		Label _status = new Label { Name = "status", Height = 80 };
		CheckBox _apnAuto = new CheckBox { Name = "apnAuto", Text = "Automatic APN" };
		TextBox _apnName = new TextBox { Name = "apnName" };
		CheckBox _apnAuth = new CheckBox { Name = "apnAuth", Text = "Authentication" };
		TextBox _apnUserName = new TextBox { Name = "apnUserName" };
		TextBox _apnPassword = new TextBox { Name = "apnPassword", UseSystemPasswordChar = true };
		Button _read = new Button { Name = "read", Text = "Read" };
		Button _write = new Button { Name = "write", Text = "Write" };
		Button _option = new Button { Name = "option", Text = "Set boat option" };

		public MainForm()
		{
			Text = "ZalviVan APN Config";
			ClientSize = new Size(480, 330);

			_connection = new TargetConnection(this);
			_autoSearch.Checked = Settings.Default.IsConnectionAutoSearchEnabled;
			_port.Text = Settings.Default.LastConnectionPort;

			add(_autoSearch, 10, 10, 130);
			add(new Label { Text = "Port" }, 145, 14, 35);
			add(_port, 180, 10, 110);
			add(_connect, 300, 8, 80);
			add(_disconnect, 385, 8, 85);
			add(_status, 10, 45, 460);
			add(_apnAuto, 10, 130, 200);
			add(new Label { Text = "APN name" }, 10, 164, 90);
			add(_apnName, 100, 160, 370);
			add(_apnAuth, 10, 190, 200);
			add(new Label { Text = "User name" }, 10, 224, 90);
			add(_apnUserName, 100, 220, 370);
			add(new Label { Text = "Password" }, 10, 254, 90);
			add(_apnPassword, 100, 250, 370);
			add(_read, 10, 290, 80);
			add(_write, 95, 290, 80);
			add(_option, 330, 290, 140);

			_connect.Click += connect_Click;
			_disconnect.Click += disconnect_Click;
			_read.Click += read_Click;
			_write.Click += write_Click;
			_option.Click += option_Click;
			// Closing the window releases the connection's port through Remove.
			FormClosed += (sender, e) => _connection.Remove();

			// Buttons that need a device start disabled until a connection succeeds.
			setConnected(false);
		}

		void add(Control control, int x, int y, int width)
		{
			control.Location = new Point(x, y);
			control.Width = width;
			Controls.Add(control);
		}

		void setConnected(bool connected)
		{
			_disconnect.Enabled = _read.Enabled = _write.Enabled = connected;
			// The boat option button is offered only while connected and only when the connection
			// reports IsOptionUndef.
			_option.Enabled = connected && _connection.IsOptionUndef;
		}

		void showApn()
		{
			GsmAdapter gsm = _connection.Device.GSM;
			_apnAuto.Checked = gsm.IsApnAutoEnabled;
			_apnName.Text = gsm.ApnName;
			_apnAuth.Checked = gsm.IsApnAuthEnabled;
			_apnUserName.Text = gsm.ApnUserName;
			_apnPassword.Text = gsm.ApnPassword;
		}

		void connect_Click(object sender, EventArgs e)
		{
			// The search choice is stored whether or not the connection succeeds. Save below
			// persists it on both outcomes.
			Settings.Default.IsConnectionAutoSearchEnabled = _autoSearch.Checked;
			bool connected = _autoSearch.Checked ? _connection.SearchConnection() : _connection.TestConnection(_port.Text);
			if (connected)
			{
				// With search on, the port that answered is written back to the box and saved as
				// the last port.
				Settings.Default.LastConnectionPort = _port.Text = _connection.Port;
				TargetDevice device = _connection.Device;
				_status.Text = device.GetFullDescription() + "\nICCID: " + device.SIM_ICCID + "  IMSI: " + device.SIM_IMSI + "\nOption: " + device.TargetModelOption;
				showApn();
			}
			else
				_status.Text = "No device found";
			Settings.Default.Save();
			setConnected(connected);
		}

		void disconnect_Click(object sender, EventArgs e)
		{
			_connection.CloseConnection();
			setConnected(false);
			_status.Text = "Disconnected";
		}

		void read_Click(object sender, EventArgs e)
		{
			if (_connection.SendReadConfig())
			{
				showApn();
				_status.Text = "APN settings read";
			}
			else
				_status.Text = "Reading the APN settings failed";
		}

		void write_Click(object sender, EventArgs e)
		{
			// Checks run in this order and the first failing field is reported. The adapter is
			// changed and a write is sent only when all three pass.
			if (!TargetDevice.IsValidServerName(_apnName.Text))
				_status.Text = "Invalid APN name";
			else if (!TargetDevice.IsSafeXMLString(_apnUserName.Text))
				_status.Text = "Invalid user name";
			else if (!TargetDevice.IsSafeXMLString(_apnPassword.Text))
				_status.Text = "Invalid password";
			else
			{
				// The adapter keeps the typed values even when the write then fails.
				GsmAdapter gsm = _connection.Device.GSM;
				gsm.IsApnAutoEnabled = _apnAuto.Checked;
				gsm.ApnName = _apnName.Text;
				gsm.IsApnAuthEnabled = _apnAuth.Checked;
				gsm.ApnUserName = _apnUserName.Text;
				gsm.ApnPassword = _apnPassword.Text;
				_status.Text = _connection.SendWriteConfig() ? "APN settings written, the device restarts" : "Writing the APN settings failed";
			}
		}

		void option_Click(object sender, EventArgs e)
		{
			_connection.StartDefineSet();
			// Disabled right away because the device restarts after the option is set.
			_option.Enabled = false;
			_status.Text = "Boat option set, the device restarts: connect again";
		}
	}
}
