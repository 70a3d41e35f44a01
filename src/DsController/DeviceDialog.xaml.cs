/*
 * Edits a DeviceEntry in place. The constructor copies its fields into the text boxes, and
 * Ok_Click validates host and port, writes the trimmed values back to the same object and closes
 * with DialogResult true.
 */
using System;
using System.Windows;

namespace DsController
{
    public partial class DeviceDialog : Window
    {
        readonly DeviceEntry _d;

        public DeviceDialog(DeviceEntry d)
        {
            InitializeComponent();
            _d = d;
            TbName.Text = d.Name;
            TbHost.Text = d.Host;
            TbPort.Text = d.Port.ToString();
            TbKey.Text = d.Key;
            TbGroup.Text = d.Group ?? "";
        }

        void Ok_Click(object sender, RoutedEventArgs e)
        {
            // The host must be non-blank and the port a whole number from 1 to 65535; otherwise
            // nothing is written back.
            if (string.IsNullOrWhiteSpace(TbHost.Text) ||
                !int.TryParse(TbPort.Text, out int port) || port < 1 || port > 65535)
            {
                MessageBox.Show("Bitte eine gültige IP-Adresse und einen gültigen Port eintragen.");
                return;
            }
            // An empty name falls back to the trimmed host.
            _d.Name = string.IsNullOrWhiteSpace(TbName.Text) ? TbHost.Text.Trim() : TbName.Text.Trim();
            _d.Host = TbHost.Text.Trim();
            _d.Port = port;
            _d.Key = TbKey.Text.Trim();
            var group = TbGroup.Text.Trim();
            // Only a change to a different, non-empty group needs the premium feature. Keeping or
            // clearing the group always passes, but a refusal here leaves the dialog open.
            if (group != (_d.Group ?? "") && group.Length > 0 && !Features.Require("Gerätegruppen", this)) return;
            _d.Group = group;
            DialogResult = true;
        }
    }
}
