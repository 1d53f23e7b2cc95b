/*
 * Wraps the TalkingData game analytics calls behind static methods. Init starts the SDK with the
 * ids from Custom. SetAccount stores the TDGAAccount the SDK returns in one static field, and
 * every account setter forwards to that object. Clear drops it again. A setter called before
 * SetAccount or after Clear logs an error and does nothing.
 */
using JetBrains.Annotations;

namespace Module
{
    [Export]
    public static class GA
    {
        /// <summary>
        /// Null until SetAccount runs, and null again after Clear; every setter below reads it.
        /// </summary>
        private static TDGAAccount account = null;

        /// <summary>
        /// 在应用游戏启动或进入游戏时调用以初始化统计sdk中的基础信息
        /// </summary>
        [NotExport]
        public static void Init()
        {
            TalkingDataGA.OnStart(Custom.GAAppId, Custom.GAChannelId);
        }

        /// <summary>
        /// 在账户注销时调用
        /// </summary>
        public static void Clear()
        {
            // Drops only the local reference, so setter calls log errors until SetAccount is
            // called again.
            account = null;
        }

        public static void SetAccount(string accountId)
        {
            // Replaces any previously stored account, so later setters apply to the newest account
            // id.
            account = TDGAAccount.SetAccount(accountId);
        }

        /// <summary>
        /// 设置账户所属的账户名称
        /// </summary>
        /// <param name="accountName">用户账户名</param>
        public static void SetAccountName(string accountName)
        {
            // Same guard in each setter: with no account the call is reported through Log.Error
            // and skipped instead of throwing.
            if (account == null)
            {
                Log.Error("account == null");
                return;
            }
            account.SetAccountName(accountName);
        }

        /// <summary>
        /// 设置账户类型
        /// </summary>
        public static void SetAccountType(AccountType type)
        {
            if (account == null)
            {
                Log.Error("account == null");
                return;
            }
            account.SetAccountType(type);
        }

        /// <summary>
        /// 给玩家账户设定初始等级数据
        /// </summary>
        public static void SetLevel(int level)
        {
            if (account == null)
            {
                Log.Error("account == null");
                return;
            }
            account.SetLevel(level);
        }

        /// <summary>
        /// 给玩家账户设置游戏大区服
        /// </summary>
        public static void SetGameServer(string gameServer)
        {
            if (account == null)
            {
                Log.Error("account == null");
                return;
            }
            account.SetGameServer(gameServer);
        }
    }
}
