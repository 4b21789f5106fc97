/*
 * Registers RPCs after Game.Start and plays staff sounds either when an attack triggers (Golpe) or
 * when a Clubs hit lands (Acerto). Landed hits also broadcast hearts, all only for the local
 * player. Parries are detected with three hooks: the BlockAttack prefix records the blocker, the
 * EffectList.Create prefix sets a flag if that blocker's perfect-block effect is created during
 * the call, and the postfix reads and then clears both fields.
 */
using HarmonyLib;
using UnityEngine;

namespace CajadoDeOdin
{
    [HarmonyPatch]
    internal static class Patches
    {
        [HarmonyPatch(typeof(Game), "Start")]
        [HarmonyPostfix]
        private static void GameStart()
        {
            OdinPlugin.RegisterRpcs();
        }

        [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
        [HarmonyPostfix]
        private static void OnAttackTrigger(Attack __instance)
        {
            if (OdinPlugin.PlaySoundOn.Value != SoundTrigger.Golpe) return;
            Humanoid attacker = OdinPlugin.AttackCharacter(__instance);
            if (attacker && attacker == Player.m_localPlayer && OdinPlugin.IsStaff(OdinPlugin.AttackWeapon(__instance)))
                OdinPlugin.BroadcastHitSound(attacker.transform.position);
        }

        [HarmonyPatch(typeof(Character), "Damage")]
        [HarmonyPrefix]
        private static void OnDamage(HitData hit)
        {
            Player local = Player.m_localPlayer;
            // Only hits whose skill is Clubs count as staff hits.
            if (hit == null || local == null || hit.m_skill != Skills.SkillType.Clubs) return;
            Character attacker = hit.GetAttacker();
            if (attacker == null || attacker != local || !OdinPlugin.IsStaff(local.GetCurrentWeapon())) return;

            OdinPlugin.BroadcastHearts(hit.m_point);
            if (OdinPlugin.PlaySoundOn.Value == SoundTrigger.Acerto)
                OdinPlugin.BroadcastHitSound(hit.m_point);
        }

        /// <summary>
        /// These fields are meaningful only while a BlockAttack call is running, and the finally
        /// block resets them even if the check throws.
        /// </summary>
        private static Humanoid _blocking;
        private static bool _parried;

        [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
        [HarmonyPrefix]
        private static void BlockAttackPrefix(Humanoid __instance)
        {
            _blocking = __instance;
            _parried = false;
        }

        [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
        [HarmonyPostfix]
        private static void BlockAttackPostfix(Humanoid __instance)
        {
            try
            {
                if (_parried && __instance != null && __instance == Player.m_localPlayer &&
                    OdinPlugin.IsKind(OdinPlugin.CurrentBlocker(__instance), Kind.Escudo))
                    OdinPlugin.BroadcastParrySound(__instance.transform.position);
            }
            finally
            {
                _blocking = null;
                _parried = false;
            }
        }

        [HarmonyPatch(typeof(EffectList), "Create")]
        [HarmonyPrefix]
        private static void EffectCreatePrefix(EffectList __instance)
        {
            // The list instance is compared by reference, so only creating the blocker's own
            // perfect-block effect counts as a parry.
            if (_blocking != null && ReferenceEquals(__instance, _blocking.m_perfectBlockEffect))
                _parried = true;
        }
    }
}
