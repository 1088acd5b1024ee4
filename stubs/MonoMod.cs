// Stand-in for MonoMod.RuntimeDetour, the detour library: each hooked method gets a Lib.Harmony prefix that runs its hooks.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace MonoMod.RuntimeDetour
{
    public class Hook
    {
        private readonly Action apply;

        public Hook(MethodBase from, Delegate to) => apply = () => HookGen.HookEndpointManager.Add(from, to);

        public void Apply() => apply();
    }
}

namespace MonoMod.RuntimeDetour.HookGen
{
    public static class HookEndpointManager
    {
        private static readonly Dictionary<MethodBase, List<Delegate>> hooks = new Dictionary<MethodBase, List<Delegate>>();
        [ThreadStatic] private static MethodBase runningOriginal;

        public static void Add(MethodBase method, Delegate hookDelegate)
        {
            if (!hooks.ContainsKey(method))
            {
                hooks[method] = new List<Delegate>();
#if NET // Lib.Harmony serves net10.0 only: the netstandard2.0 build is what the plugin compiles against
                new HarmonyLib.Harmony("MonoMod.RuntimeDetour").Patch(method, new HarmonyLib.HarmonyMethod(typeof(HookEndpointManager), nameof(Prefix)));
#endif
            }
            hooks[method].Add(hookDelegate);
        }

        public static void Remove(MethodBase method, Delegate hookDelegate) => hooks[method].Remove(hookDelegate);

        private static bool Prefix(MethodBase __originalMethod, object __instance, object[] __args)
        {
            if (runningOriginal == __originalMethod)
            {
                runningOriginal = null;
                return true;
            }
            Run(__originalMethod, hooks[__originalMethod].Count, new[] { __instance }.Concat(__args).ToArray());
            return false;
        }

        // The newest hook runs first; its orig runs the one before it, and the oldest one's orig the original method.
        private static void Run(MethodBase method, int depth, object[] selfAndArgs)
        {
            if (depth == 0)
            {
                runningOriginal = method;
                method.Invoke(selfAndArgs[0], selfAndArgs.Skip(1).ToArray());
                return;
            }
            Delegate hook = hooks[method][depth - 1];
            Type origType = hook.Method.GetParameters()[0].ParameterType;
            ParameterExpression[] parameters = origType.GetMethod("Invoke").GetParameters().Select(p => Expression.Parameter(p.ParameterType)).ToArray();
            Delegate orig = Expression.Lambda(origType, Expression.Call(typeof(HookEndpointManager).GetMethod(nameof(Run), BindingFlags.NonPublic | BindingFlags.Static), Expression.Constant(method), Expression.Constant(depth - 1),
                Expression.NewArrayInit(typeof(object), parameters.Select(p => Expression.Convert(p, typeof(object))))), parameters).Compile();
            hook.DynamicInvoke(new object[] { orig }.Concat(selfAndArgs).ToArray());
        }
    }
}
