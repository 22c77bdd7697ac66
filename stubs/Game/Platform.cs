// Stand-in for the game's platform, audio and controller-icon helpers, written from the mod's callers.
using UnityEngine;

namespace Platform
{
    public static class PlatformManager
    {
        // The local user: the primary player's identity.
        public static PlatformUserIdentifierAbs InternalLocalUserIdentifier
        {
            get { return GameManager.Instance.World.GetPrimaryPlayer()?.Identity; }
        }
    }
}

namespace Audio
{
    public static class Manager
    {
        public static void BroadcastPlay(Vector3 _position, string _soundGroupName, float _delay)
        {
            Debug.Log("SOUND " + _soundGroupName + " at " + _position);
        }
    }
}

namespace GUI_2
{
    public static class UIUtils
    {
        public enum ButtonIcon { None, FaceButtonNorth }

        public static ButtonIcon GetButtonIconForAction(InControl.PlayerAction _action)
        {
            return _action.Name == "Inventory" ? ButtonIcon.FaceButtonNorth : ButtonIcon.None;
        }
    }
}
