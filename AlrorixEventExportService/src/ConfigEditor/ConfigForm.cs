/*
 * Builds a two-column form of labelled controls from the settings. It loads the settings file when
 * one exists; otherwise the defaults are written to a new file first. The constructor copies each
 * editable setting into a control, and Save_Click copies the values back into the same shared
 * ConfigManager.Configuration object. Settings that have no control here, such as QueryInterval or
 * HardwareEventFilter, are therefore saved unchanged. Both passwords are decrypted for display and
 * encrypted again on every save.
 */
using System;
using System.Net;
using System.Windows.Forms;
using Alrorix.EventExport.Pacs.Config;
using DetriosLib;
using DetriosLib.PacsCmn.Configuration;

namespace Alrorix.EventExport.ConfigEditor
{
   /// <summary>
   /// Shows and edits the service's settings and saves them to the settings file. Passwords are
   /// stored encrypted with StringCipher.
   /// </summary>
   public class ConfigForm : Form
   {
      /// <summary>
      /// Two columns: AddRow adds a label and then its control, so each setting fills one row.
      /// AutoScroll lets the rows scroll when the window is too short for them.
      /// </summary>
      private readonly TableLayoutPanel _layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoScroll = true };
      private readonly TextBox _webServiceUsername = new TextBox();
      private readonly TextBox _webServicePassword = new TextBox { UseSystemPasswordChar = true };
      /// <summary>
      /// Limits the port to 1 through 65535. Setting Value outside that range throws, so a stored
      /// port out of range makes the constructor fail.
      /// </summary>
      private readonly NumericUpDown _webServicePort = new NumericUpDown { Minimum = 1, Maximum = IPEndPoint.MaxPort };
      /// <summary>
      /// DataSource lists every PacsType value, so SelectedItem holds a boxed PacsType, which
      /// Save_Click casts back.
      /// </summary>
      private readonly ComboBox _pacsType = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, DataSource = Enum.GetValues(typeof(PacsType)) };
      private readonly TextBox _server = new TextBox();
      private readonly TextBox _eventsServer = new TextBox();
      private readonly TextBox _username = new TextBox();
      private readonly TextBox _password = new TextBox { UseSystemPasswordChar = true };
      private readonly TextBox _apiKey = new TextBox();
      private readonly TextBox _clientId = new TextBox();
      private readonly TextBox _cardholderIdField = new TextBox();
      private readonly CheckBox _sendAllAccessEvents = new CheckBox();
      private readonly CheckBox _cacheCardholders = new CheckBox();
      private readonly CheckBox _enableHardwareEvents = new CheckBox();
      private readonly CheckBox _autoReconnectEnabled = new CheckBox();
      private readonly Button _save = new Button { Text = "Save" };

      public ConfigForm()
      {
         Text = "Alrorix PACS Exporter settings";
         Width = 480;
         Height = 560;

         // CreateIfNotExists returns true only when the file already exists. When it returns false
         // it has just written the defaults, and those stay in Configuration without a reload.
         if (ConfigManager.CreateIfNotExists())
         {
            ConfigManager.Load();
         }
         ServiceConfiguration config = ConfigManager.Configuration;

         AddRow("Web service user", _webServiceUsername, config.WebServiceUsername);
         AddRow("Web service password", _webServicePassword, StringCipher.TryToDecrypt(config.WebServicePassword));
         // A null value leaves the control as it is; the port, the PACS type and the check boxes
         // are given typed values separately.
         AddRow("Web service port", _webServicePort, null);
         _webServicePort.Value = config.WebServicePort;
         AddRow("PACS type", _pacsType, null);
         AddRow("Server", _server, config.PacsConfig.Server);
         AddRow("Events server", _eventsServer, config.PacsConfig.EventsServer);
         AddRow("Username", _username, config.PacsConfig.Username);
         AddRow("Password", _password, StringCipher.TryToDecrypt(config.PacsConfig.Password));
         AddRow("API key", _apiKey, config.PacsConfig.ApiKey);
         AddRow("Client id", _clientId, config.PacsConfig.ClientId);
         AddRow("Cardholder id field", _cardholderIdField, config.CardholderIdField);
         AddRow("Send all access events", _sendAllAccessEvents, null);
         AddRow("Cache cardholders", _cacheCardholders, null);
         AddRow("Enable hardware events", _enableHardwareEvents, null);
         AddRow("Reconnect listeners automatically", _autoReconnectEnabled, null);
         _sendAllAccessEvents.Checked = config.SendAllAccessEvents;
         _cacheCardholders.Checked = config.CacheCardholders;
         _enableHardwareEvents.Checked = config.EnableHardwareEvents;
         _autoReconnectEnabled.Checked = config.AutoReconnectEnabled;
         // There are 16 rows of two controls each, so the Save button flows into the first column
         // of a new last row.
         _layout.Controls.Add(_save);
         _save.Click += Save_Click;
         Controls.Add(_layout);

         // The PACS type list is filled when the form is shown, so the value is selected then.
         Load += (sender, e) => _pacsType.SelectedItem = config.PacsConfig.PacsType;
      }

      /// <summary>
      /// Adds the label and then the control as the next row, and gives every control a width of
      /// 250. A null value skips setting Text.
      /// </summary>
      private void AddRow(string label, Control control, string value)
      {
         _layout.Controls.Add(new Label { Text = label, AutoSize = true });
         if (value != null)
         {
            control.Text = value;
         }
         control.Width = 250;
         _layout.Controls.Add(control);
      }

      /// <summary>
      /// Writes every control back into the shared configuration object, encrypting both passwords,
      /// then saves the whole object to the file and closes the form.
      /// </summary>
      private void Save_Click(object sender, EventArgs e)
      {
         ServiceConfiguration config = ConfigManager.Configuration;
         config.WebServiceUsername = _webServiceUsername.Text;
         config.WebServicePassword = StringCipher.Encrypt(_webServicePassword.Text);
         config.WebServicePort = (int)_webServicePort.Value;
         // The list is a DropDownList filled from PacsType, so after Load the selected item is
         // always one of the enum's values.
         config.PacsConfig.PacsType = (PacsType)_pacsType.SelectedItem;
         config.PacsConfig.Server = _server.Text;
         config.PacsConfig.EventsServer = _eventsServer.Text;
         config.PacsConfig.Username = _username.Text;
         config.PacsConfig.Password = StringCipher.Encrypt(_password.Text);
         config.PacsConfig.ApiKey = _apiKey.Text;
         config.PacsConfig.ClientId = _clientId.Text;
         config.CardholderIdField = _cardholderIdField.Text;
         config.SendAllAccessEvents = _sendAllAccessEvents.Checked;
         config.CacheCardholders = _cacheCardholders.Checked;
         config.EnableHardwareEvents = _enableHardwareEvents.Checked;
         config.AutoReconnectEnabled = _autoReconnectEnabled.Checked;
         ConfigManager.Save();
         Close();
      }
   }
}
