using System;
using System.Linq;
using System.Windows.Forms;
using CrashReporter.Ui;
using Xunit;

namespace CrashReporter.Tests
{
    [Collection("CrashService")]
    public class ReportFormTests
    {
        private readonly CrashService service;

        public ReportFormTests(CrashService service)
        {
            this.service = service;
        }

        // Runs LoadAndPrompt and hands the dialog, if one opens, to answer; tells whether it opened.
        internal static bool Prompt(ReporterClient client, Action<ReportForm> answer)
        {
            var seen = false;
            using (var timer = new Timer { Interval = 100 })
            {
                timer.Tick += (sender, e) =>
                {
                    var form = Application.OpenForms.OfType<ReportForm>().FirstOrDefault();
                    if (form != null && !seen)
                    {
                        seen = true;
                        answer(form);
                    }
                };
                timer.Start();
                client.LoadAndPrompt();
            }
            return seen;
        }

        internal static void Click(Form form, string button, bool dontAskAgain)
        {
            form.Controls.OfType<CheckBox>().Single().Checked = dontAskAgain;
            form.Controls.OfType<Button>().Single(b => b.Text == button).PerformClick();
        }

        [Fact]
        public void DontSendWithTheBoxStoresNever()
        {
            var client = ReporterClientTests.NewClient();
            client.SaveToFile(new Exception("new"));

            Assert.True(Prompt(client, form => Click(form, "Don't send", true)));
            Assert.False(client.GetUserOption().Send);
            Assert.NotEqual(DateTime.MinValue, client.GetLastPromptTime());
            Assert.False(Prompt(client, form => form.Close()));
        }

        [Fact]
        public void SendWithoutTheBoxReportsAndStoresNoChoice()
        {
            var client = service.NewClient();
            client.SaveToFile(new Exception("new"));

            Assert.True(Prompt(client, form => Click(form, "Send", false)));
            Assert.Equal(0, client.LoadFromFile().Count());
            Assert.Null(client.GetUserOption());
        }

        [Fact]
        public void ACrashNoNewerThanTheLastPromptOpensNoDialog()
        {
            var client = ReporterClientTests.NewClient();
            client.SaveToFile(new Exception("old"));
            client.SavePromptTime();

            Assert.False(Prompt(client, form => form.Close()));
        }
    }
}
