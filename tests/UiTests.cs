using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Shared.Client.App.Connection.LiveApps.Legacy.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Vpn;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The UI action model: the embedded UI's wait for an answer, the legacy task round trip and
    /// the site list change check.
    /// </summary>
    public class UiTests
    {
        [Fact]
        public void CompletionTaskEndsWhenProcessingEndsOrTimesOut()
        {
            var action = new DisplayMessageAction("Maintenance tonight");
            var task = action.CreateCompletionTask(5000);
            action.Submit();
            Assert.False(task.Wait(100));
            action.Finish();
            Assert.True(task.Result);

            Assert.False(new DisplayMessageAction("x").CreateCompletionTask(50).Result);
        }

        [Fact]
        public void LegacyTasksCarryRemedyFlagsAndTakeTheDisplayName()
        {
            var reason = new ReasonAction("suffix", "Why do you need access?", "Wiki") { ShowFullscreen = true, ShowSuccessfulCheck = true };
            var task = JObject.FromObject(reason.CreateContract("7"));
            Assert.Equal("reason", (string)task["type"]);
            Assert.Equal("7", (string)task["id"]);
            Assert.Equal("Why do you need access?", (string)task["message"]);
            Assert.True((bool)task["show"]);
            Assert.True((bool)task["showSuccessfulCheck"]);
            Assert.False((bool)task["processing"]);

            var displayName = new SetDisplayNameAction();
            var reply = JObject.Parse("{\"displayName\":\"Ann\"}").ToObject(displayName.ContractType);
            displayName.SubmitResponse((LiveActionContract)reply);
            Assert.Equal("Ann", displayName.DisplayName);
            Assert.Equal(ActionState.UserInputReceived, displayName.State);
            Assert.True(displayName.Processing);
        }

        [Fact]
        public void SiteListChangeIsSeen()
        {
            var before = new List<Site> { new Site("Berlin", true, "gw1"), new Site("Paris", false, null) };
            Assert.True(Site.AreSitesEqual(before, new List<Site> { new Site("Berlin", true, "gw1"), new Site("Paris", false, null) }));
            Assert.False(Site.AreSitesEqual(before, new List<Site> { new Site("Berlin", true, "gw1"), new Site("Paris", true, "gw2") }));
        }
    }
}
