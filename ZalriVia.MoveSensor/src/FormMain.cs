/*
 * Windows Forms window that takes a sensor serial number, a current and a new mounting position
 * and a current and a new radio channel. Start packs these into ProgramParameters, shows
 * FormProgram as a modal dialog with them, and appends one line with the outcome to a log file.
 * The position sent is the index of the checked radio button within its group box, cast to
 * ZalriViaModule. The constructor runs StartupTests after building the controls: a per-session
 * named mutex and a check of the referenced library version, where either failure shows an error
 * and exits.
 */
namespace ZalriVia
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.Reflection;
    using System.Threading;
    using System.Windows.Forms;

    /// <summary>
    /// Main window: collects the serial number, current and new mounting position and channel, runs
    /// the move and appends the outcome to the log.
    /// </summary>
    public class FormMain : Form
    {
        #region Declarations

        private Label labelSerialNumber;
        private TextBox textBoxSensor;
        private Button buttonStart;

        private GroupBox groupBoxCurrent;
        private RadioButton radioBoom1;
        private RadioButton radioArticBoom1;
        private RadioButton radioPRC1;
        private RadioButton radioArm1;
        private RadioButton radioBucket1;
        private RadioButton radioTilt1;

        private GroupBox groupBoxNew;
        private RadioButton radioTilt2;
        private RadioButton radioBucket2;
        private RadioButton radioArticBoom2;
        private RadioButton radioArm2;
        private RadioButton radioPRC2;
        private RadioButton radioBoom2;

        private Label labelChannel;
        private ComboBox comboBoxChannel;

        private ComboBox comboBoxNewChannel;
        private Label labelNewChannel;
        private Button buttonCancel;
        private RadioButton radioSearch;
        private RadioButton radioCurrent;

        private IContainer components = null;

        #endregion

        #region Initialisation

        public FormMain()
        {
            InitializeComponent();

            // The list items are added in InitializeComponent, so these must follow it. Index 0 is
            // channel "1" in the first list and "Current" in the second.
            this.comboBoxChannel.SelectedIndex = 0;
            this.comboBoxNewChannel.SelectedIndex = 0;

            this.Text += " - " + Application.ProductVersion.Substring(0, Application.ProductVersion.Length - 4);

            // May end the process before the form is shown, if another instance runs in this
            // session or the library is too old.
            StartupTests.Tests(new Version(1, 6, 8, 0));
        }

        #endregion

        #region Event Handlers

        private void textBoxSensor_TextChanged(object sender, EventArgs e)
        {
            // Eight digits is a full serial number, so focus moves on, and Leave then validates
            // and pads the entry.
            if (this.textBoxSensor.Text.Length == 8)
                this.buttonStart.Focus();
        }

        private void textBoxSensor_Enter(object sender, EventArgs e)
        {
            // Typing then replaces the whole entry instead of appending to it.
            this.textBoxSensor.SelectAll();
        }

        private void textBoxSensor_Leave(object sender, EventArgs e)
        {
            try
            {
                UInt64 serialNumber = Convert.ToUInt64(this.textBoxSensor.Text);

                // Pads to eight digits, so 1234 becomes "00001234"; zero stays "0". Empty,
                // non-numeric, negative or over-range text throws and lands in the catch.
                this.textBoxSensor.Text = serialNumber.ToString(serialNumber == 0 ? "" : "D8");
            }
            catch
            {
                MessageBox.Show("This is not a valid serial number!", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Focus goes back so the entry can be corrected, and Leave runs again when the box
                // is left next.
                this.textBoxSensor.Focus();
                this.textBoxSensor.SelectAll();
            }
        }

        private void buttonStart_Click(object sender, EventArgs e)
        {
            string text = "Connecting to an independent sensor will break a working sensor chain if already configured in the coordinator being used.\n\nDo you want to continue?";
            UInt64 serialNumber;

            // Enter presses Start without leaving the text box, so Leave has not checked the entry.
            if (!UInt64.TryParse(this.textBoxSensor.Text, out serialNumber))
            {
                // Reuses the Leave handler to show the error and return focus; nothing is sent to
                // the sensor.
                textBoxSensor_Leave(sender, e);
                return;
            }

            // Button2 (Cancel) is the default, so pressing Enter on this prompt does not start the
            // move.
            if (MessageBox.Show(text, Application.ProductName, MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) != DialogResult.OK)
                return;

            ProgramParameters programParameters = new ProgramParameters();

            programParameters.serialNumber = serialNumber;

            // The control index is cast to ZalriViaModule, so the Controls.Add order in
            // InitializeComponent must match the enum values; reordering the buttons changes the
            // module sent.
            for (int i = 0; i < this.groupBoxCurrent.Controls.Count; i++)
                if (this.groupBoxCurrent.Controls[i] is RadioButton && ((RadioButton)this.groupBoxCurrent.Controls[i]).Checked)
                    programParameters.currentType = (ZalriViaModule)Convert.ToByte(i);

            // Index 0 of this group is "Current"; the next check treats the value it casts to as
            // keeping the current position.
            for (int i = 0; i < this.groupBoxNew.Controls.Count; i++)
                if (this.groupBoxNew.Controls[i] is RadioButton && ((RadioButton)this.groupBoxNew.Controls[i]).Checked)
                    programParameters.newType = (ZalriViaModule)Convert.ToByte(i);

            // Index 0 ("Current") keeps the sensor's present position.
            if (programParameters.newType == ZalriViaModule.None)
                programParameters.newType = programParameters.currentType;

            // List index counts channels down from 26: "1" gives 26, "16" gives 11.
            programParameters.currentChannel = (ZalriViaRfChannel)Convert.ToByte(26 - this.comboBoxChannel.SelectedIndex);

            // This list has "Current" at index 0, so every channel sits one place lower than in
            // the current list: "1" at index 1 gives 27 - 1 = 26, and "16" at index 16 gives 11,
            // which matches the current list.
            if (this.comboBoxNewChannel.SelectedIndex == 0)
                programParameters.newChannel = programParameters.currentChannel;
            else
                programParameters.newChannel = (ZalriViaRfChannel)Convert.ToByte(27 - this.comboBoxNewChannel.SelectedIndex);

            // Modal, so the lines below run only once the dialog has closed.
            new FormProgram().ShowDialog(programParameters);

            // Collects every generation and then blocks until pending finalizers have run.
            // Finalizable objects left by the closed dialog are handled before the form takes
            // input again.
            GC.Collect(GC.MaxGeneration);
            GC.WaitForPendingFinalizers();

            // Appends to a file named after the product, relative to the working directory; moved
            // is read after the dialog has closed.
            using (System.IO.StreamWriter sw = new System.IO.StreamWriter(Application.ProductName + ".log", true))
                sw.WriteLine(DateTime.Now.ToLocalTime() + ", " + programParameters.serialNumber.ToString("D8") + ", " + programParameters.currentType.ToDescription() + " (" + programParameters.currentChannel.ToDescription() + ") => " + programParameters.newType.ToDescription() + " (" + programParameters.newChannel.ToDescription() + "), " + (programParameters.moved ? "Moved" : "Failed"));

            // Enter then selects the whole serial number, ready for the next sensor.
            this.textBoxSensor.Focus();
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            // Also reached through Escape, since this button is the form's CancelButton.
            Close();
        }

        /// <summary>
        /// Shared by every current-position button; choosing Search disables the current channel
        /// list.
        /// </summary>
        private void radioSearch_CheckedChanged(object sender, EventArgs e)
        {
            // Runs on every change of any current-position button, so the list is enabled exactly
            // when Search is not checked.
            this.comboBoxChannel.Enabled = !this.radioSearch.Checked;
        }

        #endregion

        #region Windows Forms Designer generated code

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// This method is required for Windows Forms designer support.
        /// Do not change the method contents inside the source code editor. The Forms designer might
        /// not be able to load this method if it was changed manually.
        /// </summary>
        void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormMain));
            this.labelSerialNumber = new System.Windows.Forms.Label();
            this.textBoxSensor = new System.Windows.Forms.TextBox();
            this.buttonStart = new System.Windows.Forms.Button();
            this.groupBoxCurrent = new System.Windows.Forms.GroupBox();
            this.radioSearch = new System.Windows.Forms.RadioButton();
            this.radioBoom1 = new System.Windows.Forms.RadioButton();
            this.radioPRC1 = new System.Windows.Forms.RadioButton();
            this.radioArticBoom1 = new System.Windows.Forms.RadioButton();
            this.radioArm1 = new System.Windows.Forms.RadioButton();
            this.radioBucket1 = new System.Windows.Forms.RadioButton();
            this.radioTilt1 = new System.Windows.Forms.RadioButton();
            this.groupBoxNew = new System.Windows.Forms.GroupBox();
            this.radioCurrent = new System.Windows.Forms.RadioButton();
            this.radioBoom2 = new System.Windows.Forms.RadioButton();
            this.radioPRC2 = new System.Windows.Forms.RadioButton();
            this.radioArticBoom2 = new System.Windows.Forms.RadioButton();
            this.radioArm2 = new System.Windows.Forms.RadioButton();
            this.radioBucket2 = new System.Windows.Forms.RadioButton();
            this.radioTilt2 = new System.Windows.Forms.RadioButton();
            this.labelChannel = new System.Windows.Forms.Label();
            this.comboBoxChannel = new System.Windows.Forms.ComboBox();
            this.comboBoxNewChannel = new System.Windows.Forms.ComboBox();
            this.labelNewChannel = new System.Windows.Forms.Label();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.groupBoxCurrent.SuspendLayout();
            this.groupBoxNew.SuspendLayout();
            this.SuspendLayout();
            // 
            // labelSerialNumber
            // 
            this.labelSerialNumber.AutoSize = true;
            this.labelSerialNumber.Location = new System.Drawing.Point(12, 15);
            this.labelSerialNumber.Name = "labelSerialNumber";
            this.labelSerialNumber.Size = new System.Drawing.Size(74, 13);
            this.labelSerialNumber.TabIndex = 0;
            this.labelSerialNumber.Text = "Serial number:";
            // 
            // textBoxSensor
            // 
            this.textBoxSensor.Location = new System.Drawing.Point(92, 12);
            this.textBoxSensor.Name = "textBoxSensor";
            this.textBoxSensor.Size = new System.Drawing.Size(100, 20);
            this.textBoxSensor.TabIndex = 1;
            this.textBoxSensor.Text = "0";
            this.textBoxSensor.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.textBoxSensor.TextChanged += new System.EventHandler(this.textBoxSensor_TextChanged);
            this.textBoxSensor.Leave += new System.EventHandler(this.textBoxSensor_Leave);
            this.textBoxSensor.Enter += new System.EventHandler(this.textBoxSensor_Enter);
            // 
            // buttonStart
            // 
            this.buttonStart.Location = new System.Drawing.Point(279, 10);
            this.buttonStart.Name = "buttonStart";
            this.buttonStart.Size = new System.Drawing.Size(87, 23);
            this.buttonStart.TabIndex = 9;
            this.buttonStart.Text = "Start";
            this.buttonStart.UseVisualStyleBackColor = true;
            this.buttonStart.Click += new System.EventHandler(this.buttonStart_Click);
            // 
            // groupBoxCurrent
            // 
            this.groupBoxCurrent.Controls.Add(this.radioSearch);
            this.groupBoxCurrent.Controls.Add(this.radioBoom1);
            this.groupBoxCurrent.Controls.Add(this.radioPRC1);
            this.groupBoxCurrent.Controls.Add(this.radioArticBoom1);
            this.groupBoxCurrent.Controls.Add(this.radioArm1);
            this.groupBoxCurrent.Controls.Add(this.radioBucket1);
            this.groupBoxCurrent.Controls.Add(this.radioTilt1);
            this.groupBoxCurrent.Location = new System.Drawing.Point(15, 38);
            this.groupBoxCurrent.Name = "groupBoxCurrent";
            this.groupBoxCurrent.Size = new System.Drawing.Size(177, 216);
            this.groupBoxCurrent.TabIndex = 3;
            this.groupBoxCurrent.TabStop = false;
            this.groupBoxCurrent.Text = "Current configuration";
            // 
            // radioSearch
            // 
            this.radioSearch.AutoSize = true;
            this.radioSearch.Location = new System.Drawing.Point(6, 25);
            this.radioSearch.Name = "radioSearch";
            this.radioSearch.Size = new System.Drawing.Size(59, 17);
            this.radioSearch.TabIndex = 0;
            this.radioSearch.Text = "Search";
            this.radioSearch.UseVisualStyleBackColor = true;
            this.radioSearch.CheckedChanged += new System.EventHandler(this.radioSearch_CheckedChanged);
            // 
            // radioBoom1
            // 
            this.radioBoom1.AutoSize = true;
            this.radioBoom1.Checked = true;
            this.radioBoom1.Location = new System.Drawing.Point(6, 51);
            this.radioBoom1.Name = "radioBoom1";
            this.radioBoom1.Size = new System.Drawing.Size(93, 17);
            this.radioBoom1.TabIndex = 1;
            this.radioBoom1.TabStop = true;
            this.radioBoom1.Text = "Boom (default)";
            this.radioBoom1.UseVisualStyleBackColor = true;
            this.radioBoom1.CheckedChanged += new System.EventHandler(this.radioSearch_CheckedChanged);
            // 
            // radioPRC1
            // 
            this.radioPRC1.AutoSize = true;
            this.radioPRC1.Location = new System.Drawing.Point(6, 77);
            this.radioPRC1.Name = "radioPRC1";
            this.radioPRC1.Size = new System.Drawing.Size(128, 17);
            this.radioPRC1.TabIndex = 2;
            this.radioPRC1.Text = "Pitch, Roll && Compass";
            this.radioPRC1.UseVisualStyleBackColor = true;
            this.radioPRC1.CheckedChanged += new System.EventHandler(this.radioSearch_CheckedChanged);
            // 
            // radioArticBoom1
            // 
            this.radioArticBoom1.AutoSize = true;
            this.radioArticBoom1.Location = new System.Drawing.Point(6, 103);
            this.radioArticBoom1.Name = "radioArticBoom1";
            this.radioArticBoom1.Size = new System.Drawing.Size(105, 17);
            this.radioArticBoom1.TabIndex = 3;
            this.radioArticBoom1.Text = "Articulated Boom";
            this.radioArticBoom1.UseVisualStyleBackColor = true;
            this.radioArticBoom1.CheckedChanged += new System.EventHandler(this.radioSearch_CheckedChanged);
            // 
            // radioArm1
            // 
            this.radioArm1.AutoSize = true;
            this.radioArm1.Location = new System.Drawing.Point(6, 129);
            this.radioArm1.Name = "radioArm1";
            this.radioArm1.Size = new System.Drawing.Size(43, 17);
            this.radioArm1.TabIndex = 4;
            this.radioArm1.Text = "Arm";
            this.radioArm1.UseVisualStyleBackColor = true;
            this.radioArm1.CheckedChanged += new System.EventHandler(this.radioSearch_CheckedChanged);
            // 
            // radioBucket1
            // 
            this.radioBucket1.AutoSize = true;
            this.radioBucket1.Location = new System.Drawing.Point(6, 155);
            this.radioBucket1.Name = "radioBucket1";
            this.radioBucket1.Size = new System.Drawing.Size(59, 17);
            this.radioBucket1.TabIndex = 5;
            this.radioBucket1.Text = "Bucket";
            this.radioBucket1.UseVisualStyleBackColor = true;
            this.radioBucket1.CheckedChanged += new System.EventHandler(this.radioSearch_CheckedChanged);
            // 
            // radioTilt1
            // 
            this.radioTilt1.AutoSize = true;
            this.radioTilt1.Location = new System.Drawing.Point(6, 181);
            this.radioTilt1.Name = "radioTilt1";
            this.radioTilt1.Size = new System.Drawing.Size(39, 17);
            this.radioTilt1.TabIndex = 6;
            this.radioTilt1.Text = "Tilt";
            this.radioTilt1.UseVisualStyleBackColor = true;
            this.radioTilt1.CheckedChanged += new System.EventHandler(this.radioSearch_CheckedChanged);
            // 
            // groupBoxNew
            // 
            this.groupBoxNew.Controls.Add(this.radioCurrent);
            this.groupBoxNew.Controls.Add(this.radioBoom2);
            this.groupBoxNew.Controls.Add(this.radioPRC2);
            this.groupBoxNew.Controls.Add(this.radioArticBoom2);
            this.groupBoxNew.Controls.Add(this.radioArm2);
            this.groupBoxNew.Controls.Add(this.radioBucket2);
            this.groupBoxNew.Controls.Add(this.radioTilt2);
            this.groupBoxNew.Location = new System.Drawing.Point(198, 38);
            this.groupBoxNew.Name = "groupBoxNew";
            this.groupBoxNew.Size = new System.Drawing.Size(177, 216);
            this.groupBoxNew.TabIndex = 4;
            this.groupBoxNew.TabStop = false;
            this.groupBoxNew.Text = "New configuration";
            // 
            // radioCurrent
            // 
            this.radioCurrent.AutoSize = true;
            this.radioCurrent.Checked = true;
            this.radioCurrent.Location = new System.Drawing.Point(6, 25);
            this.radioCurrent.Name = "radioCurrent";
            this.radioCurrent.Size = new System.Drawing.Size(59, 17);
            this.radioCurrent.TabIndex = 0;
            this.radioCurrent.TabStop = true;
            this.radioCurrent.Text = "Current";
            this.radioCurrent.UseVisualStyleBackColor = true;
            // 
            // radioBoom2
            // 
            this.radioBoom2.AutoSize = true;
            this.radioBoom2.Location = new System.Drawing.Point(6, 51);
            this.radioBoom2.Name = "radioBoom2";
            this.radioBoom2.Size = new System.Drawing.Size(52, 17);
            this.radioBoom2.TabIndex = 1;
            this.radioBoom2.Text = "Boom";
            this.radioBoom2.UseVisualStyleBackColor = true;
            // 
            // radioPRC2
            // 
            this.radioPRC2.AutoSize = true;
            this.radioPRC2.Location = new System.Drawing.Point(6, 77);
            this.radioPRC2.Name = "radioPRC2";
            this.radioPRC2.Size = new System.Drawing.Size(128, 17);
            this.radioPRC2.TabIndex = 2;
            this.radioPRC2.Text = "Pitch, Roll && Compass";
            this.radioPRC2.UseVisualStyleBackColor = true;
            // 
            // radioArticBoom2
            // 
            this.radioArticBoom2.AutoSize = true;
            this.radioArticBoom2.Location = new System.Drawing.Point(6, 103);
            this.radioArticBoom2.Name = "radioArticBoom2";
            this.radioArticBoom2.Size = new System.Drawing.Size(105, 17);
            this.radioArticBoom2.TabIndex = 3;
            this.radioArticBoom2.Text = "Articulated Boom";
            this.radioArticBoom2.UseVisualStyleBackColor = true;
            // 
            // radioArm2
            // 
            this.radioArm2.AutoSize = true;
            this.radioArm2.Location = new System.Drawing.Point(6, 129);
            this.radioArm2.Name = "radioArm2";
            this.radioArm2.Size = new System.Drawing.Size(43, 17);
            this.radioArm2.TabIndex = 4;
            this.radioArm2.Text = "Arm";
            this.radioArm2.UseVisualStyleBackColor = true;
            // 
            // radioBucket2
            // 
            this.radioBucket2.AutoSize = true;
            this.radioBucket2.Location = new System.Drawing.Point(6, 155);
            this.radioBucket2.Name = "radioBucket2";
            this.radioBucket2.Size = new System.Drawing.Size(59, 17);
            this.radioBucket2.TabIndex = 5;
            this.radioBucket2.Text = "Bucket";
            this.radioBucket2.UseVisualStyleBackColor = true;
            // 
            // radioTilt2
            // 
            this.radioTilt2.AutoSize = true;
            this.radioTilt2.Location = new System.Drawing.Point(6, 181);
            this.radioTilt2.Name = "radioTilt2";
            this.radioTilt2.Size = new System.Drawing.Size(39, 17);
            this.radioTilt2.TabIndex = 6;
            this.radioTilt2.Text = "Tilt";
            this.radioTilt2.UseVisualStyleBackColor = true;
            // 
            // labelChannel
            // 
            this.labelChannel.AutoSize = true;
            this.labelChannel.Location = new System.Drawing.Point(18, 266);
            this.labelChannel.Name = "labelChannel";
            this.labelChannel.Size = new System.Drawing.Size(111, 13);
            this.labelChannel.TabIndex = 5;
            this.labelChannel.Text = "Current radio channel:";
            // 
            // comboBoxChannel
            // 
            this.comboBoxChannel.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxChannel.FormattingEnabled = true;
            this.comboBoxChannel.Items.AddRange(new object[] {
            "1",
            "2",
            "3",
            "4",
            "5",
            "6",
            "7",
            "8",
            "9",
            "10",
            "11",
            "12",
            "13",
            "14",
            "15",
            "16"});
            this.comboBoxChannel.Location = new System.Drawing.Point(135, 263);
            this.comboBoxChannel.Name = "comboBoxChannel";
            this.comboBoxChannel.Size = new System.Drawing.Size(48, 21);
            this.comboBoxChannel.TabIndex = 6;
            // 
            // comboBoxNewChannel
            // 
            this.comboBoxNewChannel.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxNewChannel.FormattingEnabled = true;
            this.comboBoxNewChannel.Items.AddRange(new object[] {
            "Current",
            "1",
            "2",
            "3",
            "4",
            "5",
            "6",
            "7",
            "8",
            "9",
            "10",
            "11",
            "12",
            "13",
            "14",
            "15",
            "16"});
            this.comboBoxNewChannel.Location = new System.Drawing.Point(306, 263);
            this.comboBoxNewChannel.Name = "comboBoxNewChannel";
            this.comboBoxNewChannel.Size = new System.Drawing.Size(60, 21);
            this.comboBoxNewChannel.TabIndex = 8;
            // 
            // labelNewChannel
            // 
            this.labelNewChannel.AutoSize = true;
            this.labelNewChannel.Location = new System.Drawing.Point(201, 266);
            this.labelNewChannel.Name = "labelNewChannel";
            this.labelNewChannel.Size = new System.Drawing.Size(99, 13);
            this.labelNewChannel.TabIndex = 7;
            this.labelNewChannel.Text = "New radio channel:";
            // 
            // buttonCancel
            // 
            this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonCancel.Location = new System.Drawing.Point(410, 10);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(75, 23);
            this.buttonCancel.TabIndex = 10;
            this.buttonCancel.TabStop = false;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
            // 
            // FormMain
            // 
            this.AcceptButton = this.buttonStart;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new System.Drawing.Size(389, 298);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.comboBoxNewChannel);
            this.Controls.Add(this.labelNewChannel);
            this.Controls.Add(this.labelChannel);
            this.Controls.Add(this.comboBoxChannel);
            this.Controls.Add(this.groupBoxNew);
            this.Controls.Add(this.groupBoxCurrent);
            this.Controls.Add(this.labelSerialNumber);
            this.Controls.Add(this.textBoxSensor);
            this.Controls.Add(this.buttonStart);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "FormMain";
            this.Text = "ZalriVia Move Sensor";
            this.groupBoxCurrent.ResumeLayout(false);
            this.groupBoxCurrent.PerformLayout();
            this.groupBoxNew.ResumeLayout(false);
            this.groupBoxNew.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }

    /// <summary>
    /// Startup gates run from the FormMain constructor. Each failing check shows an error and ends
    /// the process with exit code 0.
    /// </summary>
    static class StartupTests
    {
        #region Tests

        /// <summary>
        /// Held while the program runs, so that the mutex is not collected and released.
        /// </summary>
        private static Mutex instance;

        /// <summary>
        /// Ensures that only one instance of this application can run at any time.
        /// </summary>
        internal static bool OnlyInstance()
        {
            // Set to false when another process in this session already holds a mutex with the
            // same name.
            bool createdNew;

            // "Local\\" limits the check to the current user session.
            instance = new Mutex(false, "Local\\" + Application.ProductName, out createdNew);

            // The mutex is created without being owned, so only the existence of the named object
            // is tested. The static field keeps it alive for the life of the process.
            return createdNew;
        }

        /// <summary>
        /// Compares the version the executable was built against, not the file on disk; false if
        /// the library is not referenced.
        /// </summary>
        internal static bool VersionCheck(Version version)
        {
            // Lists the assembly names recorded in this executable's metadata, not the assemblies
            // loaded at run time.
            AssemblyName[] assemblies = Assembly.GetExecutingAssembly().GetReferencedAssemblies();

            for (int i = 0; i < assemblies.Length; i++)
            {
                if (assemblies[i].Name == "ZalriVia Library")
                    return assemblies[i].Version >= version;
            }

            // No reference with that name was found.
            return false;
        }

        internal static void Tests(Version version)
        {
            // The instance check comes first, so a second instance exits without ever showing the
            // version message.
            if (!OnlyInstance())
            {
                MessageBox.Show("Only one instance of " + Application.ProductName + " can run at any time.", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Ends the process at once, before the form is shown; the code after the Tests
                // call in the constructor does not run.
                Environment.Exit(0);
            }

            if (!VersionCheck(version))
            {
                MessageBox.Show("Please update ZalriVia Library.dll.", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                Environment.Exit(0);
            }
        }

        #endregion
    }
}
