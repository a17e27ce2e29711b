/*
 * Unit tests of UI action objects: a display-message action whose completion task resolves only
 * after Finish or on timeout, and a one-time-pin answer whose text form leaves out the pin.
 */
using Shared.Client.App.Connection.LiveApps.Legacy.Contracts;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The UI action model: the embedded UI's wait for an answer.
    /// </summary>
    public class UiTests
    {
        [Fact]
        public void CompletionTaskEndsWhenProcessingEndsOrTimesOut()
        {
            var action = new DisplayMessageAction("Maintenance tonight");
            // The task waits up to 5000 ms; Submit alone does not complete it, which the 100 ms
            // wait below checks before Finish makes it true.
            var task = action.CreateCompletionTask(5000);
            action.Submit();
            Assert.False(task.Wait(100));
            action.Finish();
            Assert.True(task.Result);

            // Neither Submit nor Finish is called, so the 50 ms timeout resolves the task to
            // false.
            Assert.False(new DisplayMessageAction("x").CreateCompletionTask(50).Result);
        }

        [Fact]
        public void OneTimePinFilledInByTheUiIsNotWrittenOut()
        {
            var answer = new LiveOtpActionContract("Second factor please", null, false, false) { Pin = "482913" };
            Assert.DoesNotContain("482913", answer.ToString());
        }
    }
}
