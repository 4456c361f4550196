// Stand-in for the Niflheim dev-tools plug-in "niflheim.darkroom": the host adds it to a GameObject to switch the dev tools on.
using BepInEx;

namespace Niflheim
{
    [BepInPlugin("niflheim.darkroom", "Darkroom", "1.0.0")]
    public class Darkroom : BaseUnityPlugin
    {
        // Read by reflection by the plug-ins that offer dev tools; both must be set for them to show.
        public static bool Active = true;
        public static bool DevTools = true;
    }
}
