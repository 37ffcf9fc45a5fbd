using Xunit;

namespace EventsApp.Tests
{
    [Collection("app")]
    public class StartTests
    {
        readonly AppFixture app;

        public StartTests(AppFixture app)
        {
            this.app = app;
        }

        [Fact]
        public void TheStartReachesTheLoginAndASeededUserTheHomeTabs()
        {
            app.WaitFor("[button] LOGIN");
            app.Type("USERNAME", "mario");
            app.Type("PASSWORD", "mario123");
            app.Tap("[button] LOGIN");
            app.WaitFor("We keep your name");
            app.Tap("[button] Accept");
            app.WaitFor("participants of the event");
            app.Tap("[button] Accept");
            app.WaitFor("[tab*]");
            app.WaitFor("Room booking");
        }
    }
}
