/*
 * Runs a sensor move as a chain of steps once the dialog is first shown. FormProgram_Shown calls
 * Move, which calls Step for each stage in turn and stops at the first one that returns false.
 * Each Step runs its delegate inside a Wait dialog and adds its outcome to the list box. The
 * dialog must be opened through ShowDialog(ProgramParameters), because the parameters object is
 * read and written throughout. The chain is created in the first step and disposed after Move, and
 * only then is the Close button enabled.
 */
namespace ZalriVia
{
    using System;
    using System.ComponentModel;
    using System.Windows.Forms;

    /// <summary>
    /// Moves one sensor: finds the coordinator and the sensor, gives the sensor its new address and
    /// channel, restarts it and checks that it answers there. Each step and its outcome is listed,
    /// and the user closes the dialog once the move has ended.
    /// </summary>
    public class FormProgram : Form
    {
        #region Declarations

        private ListBox listBoxSteps;
        private Button buttonClose;

        /// <summary>
        /// This object is shared with the caller: Move writes the outcome into moved and, after a
        /// search, fills in the current and new fields.
        /// </summary>
        private ProgramParameters parameters;
        /// <summary>
        /// The chain stays null if the first step fails; FormProgram_Shown disposes it only when it
        /// exists.
        /// </summary>
        private SensorChain chain;

        private IContainer components = null;

        #endregion

        #region Initialisation

        public FormProgram()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The plain ShowDialog leaves parameters null, and FormProgram_Shown then dereferences it.
        /// </summary>
        public DialogResult ShowDialog(ProgramParameters programParameters)
        {
            this.parameters = programParameters;
            this.parameters.moved = false;
            return ShowDialog();
        }

        #endregion

        #region Move

        private string Sensor(ZalriViaModule module, ZalriViaRfChannel channel)
        {
            // The D8 format pads the serial number to eight digits, so 42 is shown as 00000042.
            return module.ToDescription() + " sensor " + this.parameters.serialNumber.ToString("D8") + " on " + channel.ToDescription().ToLower();
        }

        private void Report(string text)
        {
            this.listBoxSteps.Items.Add(text);
            // Scrolls so that the newest line stays visible.
            this.listBoxSteps.TopIndex = this.listBoxSteps.Items.Count - 1;
        }

        /// <summary>
        /// Runs one step in the library's Wait dialog, so that the window does not freeze, and
        /// lists why it failed; false ends the move.
        /// </summary>
        private bool Step(string text, Func<bool> work, string failure)
        {
            // The worker delegate sets this only when work throws, and the exception's message
            // then takes precedence over every other reason.
            string reason = null;

            Report(text);
            // Ampersands are doubled, which is the Windows Forms escape for showing a literal & in
            // control text.
            DialogResult result = new Wait(text.Replace("&", "&&"), null, delegate(object sender, DoWorkEventArgs e)
            {
                try
                {
                    e.Result = work();
                }
                catch (Exception exception)
                {
                    reason = exception.Message;
                    e.Result = false;
                }
            }).DialogResult;

            // Only DialogResult.Yes counts as success; any other result ends the move.
            if (result == DialogResult.Yes)
                return true;
            // The reason is chosen in this order: the exception message, then "Cancelled." for
            // Cancel, then the step's failure text. The first step can pass null for its failure
            // text because its delegate either returns true or throws.
            Report(reason ?? (result == DialogResult.Cancel ? "Cancelled." : failure));
            return false;
        }

        private bool Move()
        {
            // Creating the chain inside a Step turns a failure to find the coordinator into a
            // listed reason instead of an unhandled exception.
            if (!Step("Connecting to the coordinator...", delegate { this.chain = new SensorChain(); return true; }, null))
                return false;
            Report("Coordinator found on " + this.chain.PortName + ".");

            // A current type of None means the sensor's position is unknown, so it is searched for
            // instead of connected to directly.
            if (this.parameters.currentType == ZalriViaModule.None)
            {
                Report("Searching for sensor " + this.parameters.serialNumber.ToString("D8") + " on channels 1 to 16...");
                SensorChain.ZalriViaSensorSearchResults results = this.chain.Search(this.parameters.serialNumber, ZalriViaRfChannel.Channel1, ZalriViaRfChannel.Channel16);
                if (!results.Found)
                {
                    Report("The sensor was not found.");
                    return false;
                }

                // "Current" in the new configuration follows what the search found.
                ZalriViaRfChannel searchedChannel = this.parameters.currentChannel;
                this.parameters.currentType = results.FoundModule;
                this.parameters.currentChannel = results.FoundRfChannel;
                // Worked case: if the search starts with currentChannel and newChannel both at
                // Channel1 and finds the sensor on Channel5, both become Channel5, so a channel
                // the user left unchanged stays where the sensor really is. A newType of None
                // likewise follows the found module.
                if (this.parameters.newType == ZalriViaModule.None)
                    this.parameters.newType = this.parameters.currentType;
                if (this.parameters.newChannel == searchedChannel)
                    this.parameters.newChannel = this.parameters.currentChannel;
                Report("Found " + Sensor(this.parameters.currentType, this.parameters.currentChannel) + ".");
            }
            else if (!Step("Connecting to " + Sensor(this.parameters.currentType, this.parameters.currentChannel) + "...", delegate
                {
                    // The coordinator must be on the sensor's current channel before ConnectTo.
                    this.chain.Modules[ZalriViaModule.Coordinator].TemporaryRfChannel(this.parameters.currentChannel);
                    return this.chain.ConnectTo(this.parameters.serialNumber, this.parameters.currentType);
                }, "The sensor does not answer."))
                return false;

            if (!Step("Programming it as " + Sensor(this.parameters.newType, this.parameters.newChannel) + "...", delegate
                {
                    // The new address, number and channel are written while the sensor still
                    // answers under its current type, and only then is it restarted with Reset.
                    EepromIndexer eeprom = this.chain.Modules[this.parameters.currentType].Eeprom;
                    eeprom[ZalriViaEepromAddress.ThisAddress] = SensorChain.EncodeAddress(this.parameters.serialNumber, this.parameters.newType);
                    eeprom[ZalriViaEepromAddress.SensorNumber] = (byte)this.parameters.newType;
                    eeprom[ZalriViaEepromAddress.RfChannel] = (byte)this.parameters.newChannel;
                    return this.chain.Modules[this.parameters.currentType].Reset();
                }, "The sensor did not restart."))
                return false;

            return Step("Checking " + Sensor(this.parameters.newType, this.parameters.newChannel) + "...", delegate
                {
                    // The coordinator is moved to the new channel, and a successful ConnectTo at
                    // the new type is the only check that the move worked.
                    this.chain.Modules[ZalriViaModule.Coordinator].TemporaryRfChannel(this.parameters.newChannel);
                    return this.chain.ConnectTo(this.parameters.serialNumber, this.parameters.newType);
                }, "The sensor does not answer at its new position.");
        }

        #endregion

        #region Event Handlers

        private void FormProgram_Shown(object sender, EventArgs e)
        {
            // Move runs on the UI thread, and each Step blocks in its own Wait dialog until that
            // step finishes.
            this.parameters.moved = Move();
            Report(this.parameters.moved ? "The sensor has moved." : "The sensor has not moved.");

            if (this.chain != null)
                this.chain.Dispose();
            // The Close button starts disabled and ControlBox is false, so the dialog cannot be
            // closed until the move has ended.
            this.buttonClose.Enabled = true;
            this.buttonClose.Focus();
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

        void InitializeComponent()
        {
            this.listBoxSteps = new System.Windows.Forms.ListBox();
            this.buttonClose = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // listBoxSteps
            // 
            this.listBoxSteps.FormattingEnabled = true;
            this.listBoxSteps.HorizontalScrollbar = true;
            this.listBoxSteps.Location = new System.Drawing.Point(12, 12);
            this.listBoxSteps.Name = "listBoxSteps";
            this.listBoxSteps.Size = new System.Drawing.Size(440, 186);
            this.listBoxSteps.TabIndex = 0;
            // 
            // buttonClose
            // 
            this.buttonClose.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.buttonClose.Enabled = false;
            this.buttonClose.Location = new System.Drawing.Point(377, 208);
            this.buttonClose.Name = "buttonClose";
            this.buttonClose.Size = new System.Drawing.Size(75, 23);
            this.buttonClose.TabIndex = 1;
            this.buttonClose.Text = "Close";
            this.buttonClose.UseVisualStyleBackColor = true;
            // 
            // FormProgram
            // 
            this.AcceptButton = this.buttonClose;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(464, 243);
            this.ControlBox = false;
            this.Controls.Add(this.listBoxSteps);
            this.Controls.Add(this.buttonClose);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "FormProgram";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Moving sensor";
            this.Shown += new System.EventHandler(this.FormProgram_Shown);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
