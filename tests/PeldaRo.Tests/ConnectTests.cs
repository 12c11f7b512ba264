using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace PeldaRo.Tests
{
    /// <summary>
    /// Connecting to the ECU stand-in, a typed console command, and an ECU job run as a user,
    /// which the licence check refuses.
    /// </summary>
    public class ConnectTests
    {
        [Fact]
        public void ConnectSucceedsOnTheStandInAndFailsWithoutIt()
        {
            Strings lStr = new Strings();
            using (MainWindow lWindow = new MainWindow())
            {
                File.Delete(StandIn.PORT);
                lWindow.Click("m_MenuItemEcuConnect");
                Assert.Contains(Ui.GetMessages(), m => m.Contains(lStr.DialogProblemConnecting));
                Assert.False(lWindow.Field<RadioButton>("m_RbConnected").Checked);

                using (new StandIn())
                {
                    lWindow.Click("m_MenuItemEcuConnect");
                    Assert.Contains(Ui.GetMessages(), m => m.Contains(lStr.DialogSuccessfulConnected));
                    Assert.True(lWindow.Field<RadioButton>("m_RbConnected").Checked);

                    // The invalid samples and the retries are told apart.
                    lWindow.Model.m_NrOfInvalidSamples = 3;
                    // The distinct numbers 3 and 5 make a swap visible: the text must end "(3 /
                    // 5)", with the invalid samples first.
                    lWindow.Model.m_NrOfRetries = 5;
                    Ui.Run(() => Priv.Call(lWindow.Field<object>("m_ViewProgress"), "SyncViewWithModel"));
                    Assert.EndsWith("(3 / 5)", lWindow.Field<RadioButton>("m_RbConnected").Text);
                }
            }
        }

        [Fact]
        public void ATypedCommandsReplyShowsInTheConsole()
        {
            using (StandIn lStandIn = new StandIn())
            using (MainWindow lWindow = new MainWindow())
            {
                lWindow.Click("m_MenuItemEcuConnect");
                Ui.Run(() => lWindow.Field<TextBox>("m_TbCommand").Text = "0101");
                lWindow.Click("m_BtSendCommand");

                TextBox lConsole = lWindow.Field<TextBox>("m_TbConsole");
                Assert.True(Ui.WaitFor(() => Ui.Run(() => lConsole.Text).Contains("41 01 ")));
                string[] lRequests = lStandIn.Requests();
                Assert.Equal("0101", lRequests[lRequests.Length - 1]);
            }
        }

        [Fact]
        public void AnEcuReadRunAsAUserEndsInTheLicenceRefusal()
        {
            Strings lStr = new Strings();
            using (StandIn lStandIn = new StandIn())
            using (MainWindow lWindow = new MainWindow())
            {
                lWindow.Click("m_MenuItemReadEcu");
                Assert.True(Ui.WaitForMessage(lStr.ModelMessage_InvalidLicenseKey));
                Assert.Contains("0902", lStandIn.Requests());
                // The read gets far enough to send "0902", yet after the refusal every table is
                // either absent or still TS_EMPTY.
                Assert.All(lWindow.Model.m_TableArray, t => Assert.True(t == null || t.GetTableState() == DataTable.TableState.TS_EMPTY));
            }
        }
    }
}
