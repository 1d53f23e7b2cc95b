/*
 * Checks that analytics values reach the TalkingData account only while an account is set. Init
 * copies the app and channel ids, and each of the four setters logs one error while no account
 * exists. After SetAccount, the values land on TDGAAccount.current.
 */
using Module;
using Xunit;

namespace Tests
{
    public class GATest
    {
        private static void SetAll()
        {
            GA.SetAccountName("name");
            GA.SetAccountType(AccountType.REGISTERED);
            GA.SetLevel(5);
            GA.SetGameServer("server");
        }

        [Fact]
        public void AnalyticsReachTalkingDataOnlyWithAnAccount()
        {
            GA.Init();
            Assert.Equal(Custom.GAAppId, TalkingDataGA.appId);
            Assert.Equal(Custom.GAChannelId, TalkingDataGA.channelId);

            GA.Clear();
            TDGAAccount.current = null;
            Assert.Equal(new[] { "account == null", "account == null", "account == null", "account == null" }, Game.Errors(SetAll));

            GA.SetAccount("id");
            SetAll();
            var account = TDGAAccount.current;
            Assert.Equal(new object[] { "id", "name", AccountType.REGISTERED, 5, "server" }, new object[] { account.accountId, account.accountName, account.accountType, account.level, account.gameServer });

            GA.Clear();
            // After Clear, a setter logs again and leaves the old account at level 5.
            Assert.Single(Game.Errors(delegate { GA.SetLevel(9); }));
            Assert.Equal(5, account.level);
        }
    }
}
