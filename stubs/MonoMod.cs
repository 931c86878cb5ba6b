// Stand-in for MonoMod's hook generator: nothing is patched at run time. It keeps the hooks of each method,
// and the stand-in game's hookable methods call through it.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace MonoMod.RuntimeDetour.HookGen
{
    public static class HookEndpointManager
    {
        private static readonly Dictionary<MethodBase, List<Delegate>> hooks = new Dictionary<MethodBase, List<Delegate>>();

        public static void Add(MethodBase method, Delegate hookDelegate)
        {
            if (!hooks.TryGetValue(method, out List<Delegate> list))
                hooks[method] = list = new List<Delegate>();
            list.Add(hookDelegate);
        }

        // Takes out the hook equal to the one given, as a delegate of the same method group is.
        public static void Remove(MethodBase method, Delegate hookDelegate)
        {
            if (hooks.TryGetValue(method, out List<Delegate> list))
                list.Remove(hookDelegate);
        }

        // Runs the method's own body inside its hooks, each given orig and self, the newest outermost.
        internal static void Call<T>(MethodBase method, T self, Action<T> body)
        {
            Action<T> orig = body;
            if (hooks.TryGetValue(method, out List<Delegate> list))
                foreach (Action<Action<T>, T> hook in list.ToArray())
                {
                    Action<T> inner = orig;
                    orig = instance => hook(inner, instance);
                }
            orig(self);
        }
    }
}
