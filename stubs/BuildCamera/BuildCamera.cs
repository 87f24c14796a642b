// Stand-in for the Build Camera mod (Azumatt.BuildCameraCHE 1.2.10): a camera that leaves the player
// to place pieces from afar. Not the camera: while Active is on (what its hotkey sets), the player is
// told, the character takes no input, and placement follows each camera update.
using BepInEx;
using HarmonyLib;

[BepInPlugin("Azumatt.BuildCameraCHE", "Build Camera", "1.2.10")]
public class BuildCameraPlugin : BaseUnityPlugin
{
    public static bool Active;
    private readonly Harmony _harmony = new("Azumatt.BuildCameraCHE");

    private void Awake() => _harmony.PatchAll(typeof(BuildCameraPlugin).Assembly);

    private void OnDestroy() => _harmony.UnpatchAll(_harmony.Id);
}

[HarmonyPatch(typeof(Player), "Update")]
public static class Player_Update_Patch
{
    private static bool _shown;

    private static void Postfix(Player __instance)
    {
        if (__instance != Player.m_localPlayer || BuildCameraPlugin.Active == _shown)
            return;
        _shown = BuildCameraPlugin.Active;
        __instance.Message(1, _shown ? "Build camera on" : "Build camera off", 0, null, 0);
    }
}

[HarmonyPatch(typeof(PlayerController), nameof(PlayerController.TakeInput))]
public static class PlayerController_TakeInput_Patch
{
    private static void Postfix(ref bool __result)
    {
        if (!BuildCameraPlugin.Active || !__result || Player.m_localPlayer == null)
            return;
        __result = false;
        Player.m_localPlayer.Message(1, "Input goes to the build camera", 0, null, 0);
    }
}

[HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
public static class GameCamera_UpdateCamera_Patch
{
    private static void Postfix(float dt)
    {
        if (BuildCameraPlugin.Active && Player.m_localPlayer != null)
            Player.m_localPlayer.UpdatePlacement(true, dt);
    }
}
