// Stand-in for the game's helper functions (SemiFunc): roles, run state, language code, player lookup. Not the real game.
using Photon.Pun;

public static partial class SemiFunc
{
    public enum itemSecretShopType { none, shop_attic }

    /// <summary>The game's language code; "en" unless set.</summary>
    public static string localeCode = "en";

    public static string LocaleGetCode() => localeCode;

    public static bool IsMultiplayer() => GameManager.instance != null && GameManager.instance.gameMode == 1;

    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;

    public static bool RunIsShop() => RunManager.instance != null && RunManager.instance.levelCurrent == RunManager.instance.levelShop;

    /// <summary>The player in the run whose photonView has that ViewID; null for none.</summary>
    public static PlayerAvatar PlayerAvatarGetFromPhotonID(int photonID)
    {
        if (photonID == -1 || GameDirector.instance == null) return null;
        foreach (var player in GameDirector.instance.PlayerList)
        {
            var view = player != null ? player.GetComponent<PhotonView>() : null;
            if (view != null && view.ViewID == photonID) return player;
        }
        return null;
    }
}
