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
            Assert.Contains("USERNAME", app.StartScreen);
            app.Home("mario", "mario123");
            Assert.Contains("Room booking", app.WaitFor("Room booking"));
        }
    }
}
