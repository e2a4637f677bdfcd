/*
 * Drives the Move Sensor forms end to end against CoordinatorStandIn, with DialogAnswerer playing
 * the user. A Windows Forms timer fires on the test thread while a form or modal dialog pumps
 * messages. That lets it read and close the message boxes and the FormProgram dialog that the
 * forms open, and the tests assert on the Messages and Steps it gathers. Move shows FormProgram
 * with given ProgramParameters and returns the listed steps once the answerer has closed it. The
 * tests then check the steps and the fields the move wrote back into the parameters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace ZalriVia.Tests
{
    /// <summary>
    /// Answers the dialogs that open on this thread as a user would: OK on a message box, and Close
    /// on FormProgram once its move has ended, keeping the steps it listed.
    /// </summary>
    sealed class DialogAnswerer : IDisposable
    {
        /// <summary>
        /// This is System.Windows.Forms.Timer, which ticks on the thread that created it and only
        /// while that thread pumps messages.
        /// </summary>
        readonly Timer timer = new Timer();
        public readonly List<string> Messages = new List<string>();
        /// <summary>
        /// Replaced, not appended to, each time a FormProgram is closed, so it holds the steps of
        /// the last move.
        /// </summary>
        public string[] Steps = new string[0];

        public DialogAnswerer()
        {
            timer.Interval = 100;
            timer.Tick += delegate
            {
                // Copied to an array because clicking closes forms, which changes OpenForms while
                // it is being walked.
                foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
                {
                    // FormProgram is closed once it is done, FormMain and Wait are left open, and
                    // any other form is handled as a message box.
                    if (form is FormProgram)
                    {
                        Button close = (Button)form.AcceptButton;
                        // The Close button stays disabled while the move runs, and the form is
                        // left alone until it is enabled.
                        if (!close.Enabled)
                            continue;
                        // The steps come from the form's single ListBox; Single throws if there is
                        // none or more than one.
                        Steps = form.Controls.OfType<ListBox>().Single().Items.Cast<string>().ToArray();
                        close.PerformClick();
                    }
                    else if (!(form is FormMain || form is Wait))
                    {
                        // A message box; Mono keeps its text in a private field.
                        Messages.Add((string)form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form));
                        // Clicking OK closes the box and returns control to the code that showed
                        // it.
                        form.Controls.OfType<Button>().First(button => button.Text == "OK").PerformClick();
                    }
                }
            };
            timer.Start();
        }

        public void Dispose()
        {
            // Stops the ticks, so dialogs opened later are no longer answered.
            timer.Dispose();
        }
    }

    public class MoveSensorTests
    {
        static string[] Move(ProgramParameters parameters)
        {
            using (DialogAnswerer answerer = new DialogAnswerer())
            {
                // ShowDialog returns only after the answerer has clicked Close, so Steps holds
                // this move's list when it is read.
                new FormProgram().ShowDialog(parameters);
                return answerer.Steps;
            }
        }

        /// <summary>
        /// FormMain may be created once in a process: its mutex would end a second one.
        /// </summary>
        [Fact]
        public void FormMainMovesASensorAndLogsIt()
        {
            using (CoordinatorStandIn standIn = new CoordinatorStandIn("1234:Arm:3"))
            using (DialogAnswerer answerer = new DialogAnswerer())
            using (FormMain form = new FormMain())
            {
                form.Show();
                Assert.StartsWith("ZalriVia Move Sensor - ", form.Text);
                Func<string, Control> find = name => form.Controls.Find(name, true)[0];
                // The private Leave handler is called directly, because setting Text does not move
                // the focus out of the text box.
                Action leaveSerialNumber = () => typeof(FormMain).GetMethod("textBoxSensor_Leave", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { form, EventArgs.Empty });

                find("textBoxSensor").Text = "12ab";
                leaveSerialNumber();
                // Leaving the box with 12ab shows exactly one error.
                Assert.Equal(new[] { "This is not a valid serial number!" }, answerer.Messages);
                ((Button)find("buttonStart")).PerformClick(); // Enter, without leaving the text box
                // Start checks the number again and adds a second copy of the same error.
                Assert.Equal(new[] { "This is not a valid serial number!", "This is not a valid serial number!" }, answerer.Messages);
                find("textBoxSensor").Text = "1234";
                leaveSerialNumber();
                // A valid number is padded to eight digits when the box is left.
                Assert.Equal("00001234", find("textBoxSensor").Text);

                ((RadioButton)find("radioArm1")).Checked = true;
                ((RadioButton)find("radioBucket2")).Checked = true;
                ((ComboBox)find("comboBoxChannel")).SelectedIndex = 2;
                ((ComboBox)find("comboBoxNewChannel")).SelectedIndex = 5;
                ((Button)find("buttonStart")).PerformClick();

                Assert.Equal(3, answerer.Messages.Count); // the confirmation
                Assert.Equal("The sensor has moved.", answerer.Steps.Last());
                standIn.WaitFor("Arm 00001234: reset (Main), now Bucket 00001234 on Channel 5");
                // The last log line records the serial, the old and new type with their channels,
                // and the outcome.
                Assert.EndsWith(", 00001234, Arm (Channel 3) => Bucket (Channel 5), Moved", File.ReadAllLines("ZalriVia Move Sensor.log").Last());

                // Start collected garbage; the program still holds its single-instance mutex.
                Assert.False((bool)typeof(FormMain).Assembly.GetType("ZalriVia.StartupTests").GetMethod("OnlyInstance", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null));
            }
        }

        [Fact]
        public void SearchFindsTheSensorAndCurrentFollowsIt()
        {
            using (new CoordinatorStandIn("1234:Boom:1"))
            {
                ProgramParameters parameters = new ProgramParameters();
                parameters.serialNumber = 1234;
                parameters.currentChannel = parameters.newChannel = ZalriViaRfChannel.Channel5;
                string[] steps = Move(parameters);

                Assert.Contains("Found Boom sensor 00001234 on channel 1.", steps);
                // Once the sensor is found, both the current and the new type and channel are set
                // to what was found: Boom on channel 1.
                Assert.True(parameters.moved);
                Assert.Equal(new[] { ZalriViaModule.Boom, ZalriViaModule.Boom }, new[] { parameters.currentType, parameters.newType });
                Assert.Equal(new[] { ZalriViaRfChannel.Channel1, ZalriViaRfChannel.Channel1 }, new[] { parameters.currentChannel, parameters.newChannel });
            }
        }

        [Fact]
        public void AMoveThatCannotBeMadeSaysWhy()
        {
            using (CoordinatorStandIn standIn = new CoordinatorStandIn("1234:Boom:1"))
            {
                ProgramParameters parameters = new ProgramParameters();
                parameters.serialNumber = 999;
                parameters.currentType = ZalriViaModule.Boom;
                parameters.newType = ZalriViaModule.Arm;
                Assert.Equal(new[] { "The sensor does not answer.", "The sensor has not moved." }, Move(parameters).Skip(3));
                Assert.False(parameters.moved);

                standIn.Signal("STOP");
                Assert.Equal(new[] { "Connecting to the coordinator...", "No coordinator found.", "The sensor has not moved." }, Move(parameters));
                Assert.False(parameters.moved);
            }
        }
    }
}
