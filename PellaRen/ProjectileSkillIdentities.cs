/*
 * Changes player projectiles as they are set up, based on the skill in the projectile's HitData
 * and the player's signed skill factor. Spear throws and crossbow bolts get their launch speed
 * scaled, while bow shots are bent toward the player's look direction. The prefix finds its
 * arguments by runtime type and writes the changed velocity back into Harmony's argument array,
 * which the original Setup then receives.
 */
namespace PellaRen;

internal static class ProjectileSkillIdentities
{
    [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
    private static class ProjectileSetupPatch
    {
        [HarmonyPrefix]
        private static void Prefix(object[]? __args)
        {
            ExtraSkillsConfig? config = BesRuntime.Settings;
            if (config is not { CombatIdentitiesEnabled.Value: true } || __args is null)
                return;

            HitData? hit = null;
            Character? attacker = null;
            int vectorIndex = -1;

            // Arguments are matched by runtime type: the last HitData and the last Character found
            // win, but only the first Vector3 is taken as the velocity.
            for (int index = 0; index < __args.Length; index++)
            {
                if (__args[index] is HitData h)
                    hit = h;
                else if (__args[index] is Character c)
                    attacker = c;
                else if (__args[index] is Vector3 && vectorIndex < 0)
                    vectorIndex = index;
            }

            // Non-player shooters, a missing HitData or a missing Vector3 leave the arguments
            // untouched.
            if (attacker is not Player player || hit is null || vectorIndex < 0)
                return;

            Vector3 velocity = (Vector3)__args[vectorIndex];
            float budget = config.CombatIdentityPowerBudgetAt100.Value;
            float factor = SkillRuntime.SignedFactor(player, hit.m_skill);

            if (hit.m_skill == Skills.SkillType.Spears)
            {
                // Spears get half the budget: budget 0.2 with factor 1 gives 1.1 times the speed,
                // and the multiplier never drops below 0.1.
                velocity *= Mathf.Max(0.1f, 1f + budget * 0.5f * factor);
            }
            else if (hit.m_skill == Skills.SkillType.Crossbows)
            {
                // Crossbows get the full budget: budget 0.2 with factor 1 gives 1.2 times the
                // speed, with the same floor of 0.1.
                velocity *= Mathf.Max(0.1f, 1f + budget * factor);
            }
            else if (hit.m_skill == Skills.SkillType.Bows)
            {
                // Limit bow changes to a modest direction assist.
                Vector3 current = velocity.normalized;
                Vector3 look = player.GetLookDir().normalized;
                // The blend weight is the absolute product clamped to 0..1, so a weight of 1
                // points the shot straight along the look direction.
                current = Vector3.Slerp(current, look, Mathf.Clamp01(Mathf.Abs(budget * factor)));
                // A negative factor discards the blended direction, so bow velocity is unchanged;
                // otherwise the original speed is kept and only the direction changes.
                if (factor >= 0f)
                    velocity = current * velocity.magnitude;
            }

            // Writes the velocity back even when it is unchanged; for other skills no branch
            // matched, so the same value is written.
            __args[vectorIndex] = velocity;
        }
    }
}
