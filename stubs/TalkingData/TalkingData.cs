// Stand-in for the TalkingData analytics SDK: keeps what it is told and logs it; nothing leaves the machine.
using UnityEngine;

public enum AccountType
{
    ANONYMOUS = 0,
    REGISTERED = 1,
}

public static class TalkingDataGA
{
    public static string appId;
    public static string channelId;

    public static void OnStart(string appId, string channelId)
    {
        TalkingDataGA.appId = appId;
        TalkingDataGA.channelId = channelId;
        Debug.Log(string.Format("TalkingData: start {0} {1}", appId, channelId));
    }
}

public class TDGAAccount
{
    public static TDGAAccount current;
    public readonly string accountId;
    public string accountName;
    public AccountType accountType;
    public int level;
    public string gameServer;

    private TDGAAccount(string accountId)
    {
        this.accountId = accountId;
    }

    public static TDGAAccount SetAccount(string accountId)
    {
        Debug.Log("TalkingData: account " + accountId);
        current = new TDGAAccount(accountId);
        return current;
    }

    public void SetAccountName(string accountName)
    {
        this.accountName = accountName;
        Debug.Log("TalkingData: name " + accountName);
    }

    public void SetAccountType(AccountType type)
    {
        accountType = type;
        Debug.Log("TalkingData: type " + type);
    }

    public void SetLevel(int level)
    {
        this.level = level;
        Debug.Log("TalkingData: level " + level);
    }

    public void SetGameServer(string gameServer)
    {
        this.gameServer = gameServer;
        Debug.Log("TalkingData: server " + gameServer);
    }
}
