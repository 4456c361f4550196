using System;
using System.Reflection;
using HarmonyLib;

namespace QUAVEVIO
{
    // One place for reaching members the game does not expose.
    internal static class GameCode
    {
        // Instance (or static) method reference bound to its type's MethodInfo.
        // Parameters: game arg types in order. Returns default if not found.
        public static T Method<T>(Type type, string name, Type[] args = null) where T : Delegate
        {
            try
            {
                MethodInfo mi = AccessTools.Method(type, name, args, null);
                // With no instance bound, the delegate's first parameter is the target object.
                // Func<Container, long, bool> therefore calls Container.CheckAccess(long).
                if (mi != null) return AccessTools.MethodDelegate<T>(mi, null, true);
                QUAVEVIOPlugin.Log.LogWarning($"game method {type.Name}.{name} not found");
            }
            catch (Exception e)
            {
                QUAVEVIOPlugin.Log.LogWarning($"game method {type.Name}.{name} not bound: {e.Message}");
            }
            // Null when not found or not bindable. Every caller must check before invoking.
            return default;
        }

        // MethodInfo for use in harmony patches.
        public static MethodInfo Info(Type type, string name)
        {
            try
            {
                // No argument types are given, so the method is looked up by name alone. An
                // exception here is logged and yields null, the same as not found.
                MethodInfo mi = AccessTools.Method(type, name, null, null);
                if (mi != null) return mi;
                QUAVEVIOPlugin.Log.LogWarning($"game method {type.Name}.{name} not found");
            }
            catch (Exception e)
            {
                QUAVEVIOPlugin.Log.LogWarning($"game method {type.Name}.{name} not found: {e.Message}");
            }
            return null;
        }

        // Field handle (instance or static).
        public static FieldInfo Field(Type type, string name)
        {
            // Not wrapped in try: a failed lookup only logs and returns null.
            FieldInfo fi = AccessTools.Field(type, name);
            if (fi == null) QUAVEVIOPlugin.Log.LogWarning($"game field {type.Name}.{name} not found");
            return fi;
        }
    }
}
