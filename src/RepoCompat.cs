/*
 * Looks up game fields and methods by name through Harmony's AccessTools once, in Initialize, and
 * caches the results in static fields. A missing PhysGrabObject or ItemAttributes field is an
 * error that sets IsCompatible to false. Missing methods and a few extra fields only produce
 * warnings. The accessors read values through the cached FieldInfo objects and return false, 0 or
 * -1 when a field was not found, including before Initialize has run. IsCompatible stays false
 * until Initialize has been called.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace QuickPocket
{
    /// <summary>
    /// Compatibility layer. Inspects the current REPO assembly via reflection
    /// instead of assuming fields/methods that might have been renamed.
    ///
    /// When the game updates and breaks fields, QuickPocket can log a clear
    /// "incompatible" error instead of crashing silently.
    /// </summary>
    internal static class RepoCompat
    {
        /// <summary>
        /// Cached reflection handles. A null value means the field was not found, or that
        /// Initialize has not run yet.
        /// </summary>
        private static FieldInfo _fIsGun, _fIsMelee, _fIsEnemy;
        private static FieldInfo _fWidthX, _fHeightY, _fLengthZ;
        private static FieldInfo _fItemType;
        /// <summary>
        /// Method handles are only resolved and stored here. A null one has already produced a
        /// warning.
        /// </summary>
        private static MethodInfo _mPlayerAvatarAwake;
        private static MethodInfo _mPlayerHealthDeath;
        private static MethodInfo _mMainMenuOpenStart;
        private static MethodInfo _mRunManagerChangeLevel;

        internal static bool IsCompatible { get; private set; }

        /// <summary>
        /// Collects every problem before logging anything, so one run reports all missing members
        /// at once. Errors decide compatibility; warnings never do.
        /// </summary>
        internal static void Initialize()
        {
            List<string> missing = new List<string>();
            List<string> warnings = new List<string>();

            _fIsGun = RequireField(typeof(PhysGrabObject), "isGun", missing);
            _fIsMelee = RequireField(typeof(PhysGrabObject), "isMelee", missing);
            _fIsEnemy = RequireField(typeof(PhysGrabObject), "isEnemy", missing);

            _fWidthX = RequireField(typeof(PhysGrabObject), "itemWidthX", missing);
            _fHeightY = RequireField(typeof(PhysGrabObject), "itemHeightY", missing);
            _fLengthZ = RequireField(typeof(PhysGrabObject), "itemLengthZ", missing);

            _fItemType = RequireField(typeof(ItemAttributes), "itemType", missing);

            _mPlayerAvatarAwake = CheckMethod(typeof(PlayerAvatar), "Awake", null, warnings);
            _mPlayerHealthDeath = CheckMethod(typeof(PlayerHealth), "Death", null, warnings);
            _mMainMenuOpenStart = CheckMethod(typeof(MainMenuOpen), "Start", null, warnings);
            _mRunManagerChangeLevel = CheckMethod(typeof(RunManager), "ChangeLevel", null, warnings);

            // Fields used by existing but error-tolerant patches
            if (AccessTools.Field(typeof(MapValuable), "spriteRenderer") == null)
                warnings.Add("missing field MapValuable.spriteRenderer (marcador do mapa)");
            // These checks only add warnings, and their results are not kept.
            if (AccessTools.Field(typeof(LoadingUI), "levelAnimationCompleted") == null)
                warnings.Add("missing field LoadingUI.levelAnimationCompleted (gate do HUD)");
            // Return values are discarded, so these calls only add a warning when a method is
            // absent.
            CheckMethod(typeof(SemiFunc), "RunIsLevel", null, warnings);
            CheckMethod(typeof(LoadingUI), "StartLoading", null, warnings);
            CheckMethod(typeof(LoadingUI), "LevelAnimationComplete", null, warnings);

            // A single missing critical field is enough to make IsCompatible false. Warnings are
            // logged afterwards in both branches.
            if (missing.Count > 0)
            {
                foreach (string m in missing)
                    QuickPocketPlugin.Log.LogError("[QuickPocket] Compatibility failed: " + m);

                QuickPocketPlugin.Log.LogError("[QuickPocket] " + missing.Count + " campo(s) critico(s) ausente(s). QuickPocket desabilitado. Aguarde atualizacao do mod para a versao atual do REPO.");
                IsCompatible = false;
            }
            else
            {
                QuickPocketPlugin.Log.LogInfo("[QuickPocket] RepoCompat OK — todos os campos criticos validados.");
                IsCompatible = true;
            }

            foreach (string w in warnings)
                QuickPocketPlugin.Log.LogWarning("[QuickPocket] Compat warning: " + w);
        }

        // ===== Type-safe accessors (fall back to false/0/-1 if FieldInfo missing)

        internal static bool GetIsGun(PhysGrabObject pgo)
        {
            // The short-circuit keeps GetValue from running on a null FieldInfo. Unboxing throws
            // InvalidCastException if the field holds something other than a bool.
            return _fIsGun != null && (bool)_fIsGun.GetValue(pgo);
        }

        internal static bool GetIsMelee(PhysGrabObject pgo)
        {
            return _fIsMelee != null && (bool)_fIsMelee.GetValue(pgo);
        }

        internal static bool GetIsEnemy(PhysGrabObject pgo)
        {
            return _fIsEnemy != null && (bool)_fIsEnemy.GetValue(pgo);
        }

        /// <summary>
        /// Returns 0 instead of throwing when the field is missing, so callers get a zero extent.
        /// </summary>
        internal static float GetWidthX(PhysGrabObject pgo)
        {
            return _fWidthX != null ? (float)_fWidthX.GetValue(pgo) : 0f;
        }

        internal static float GetHeightY(PhysGrabObject pgo)
        {
            return _fHeightY != null ? (float)_fHeightY.GetValue(pgo) : 0f;
        }

        internal static float GetLengthZ(PhysGrabObject pgo)
        {
            return _fLengthZ != null ? (float)_fLengthZ.GetValue(pgo) : 0f;
        }

        internal static int GetItemType(ItemAttributes attrs)
        {
            // The value -1 signals a missing field.
            return _fItemType != null ? (int)_fItemType.GetValue(attrs) : -1;
        }

        // ===== Helpers

        private static FieldInfo RequireField(Type type, string name, List<string> errors)
        {
            // On failure this appends "missing Type.name" to errors and still returns the null, so
            // the caller's cached handle stays null.
            FieldInfo fi = AccessTools.Field(type, name);
            if (fi == null) errors.Add("missing " + type.Name + "." + name);
            return fi;
        }

        private static MethodInfo CheckMethod(Type type, string name, Type[] paramTypes, List<string> warnings)
        {
            // A null paramTypes lets AccessTools match the method by name alone, and every call
            // here passes null.
            MethodInfo mi = paramTypes != null
                ? AccessTools.Method(type, name, paramTypes)
                : AccessTools.Method(type, name);
            // For example, a missing RunManager.ChangeLevel is recorded as "missing method
            // RunManager.ChangeLevel()".
            if (mi == null) warnings.Add("missing method " + type.Name + "." + name + "()");
            return mi;
        }
    }
}
