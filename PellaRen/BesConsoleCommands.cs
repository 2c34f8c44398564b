/*
 * Registers three console commands the first time Console.Awake finishes: a total-level report
 * from TotalLevelService, a per-skill report, and a list of detected companion mods. Each line of
 * output is built from a localization token through BesLocalization and sent through Print. Print
 * prefers the terminal that ran the command.
 */
namespace PellaRen
{
    [HarmonyPatch(typeof(Console), "Awake")]
    internal static class BesConsoleCommands
    {
        /// <summary>
        /// Static, so the commands are registered once per process even if Console.Awake runs
        /// again.
        /// </summary>
        private static bool s_registered;

        [HarmonyPostfix]
        private static void Postfix()
        {
            if (s_registered) return;
            s_registered = true;

            // Descriptions are translated here, once, so they keep the language selected at
            // registration time.
            new Terminal.ConsoleCommand(
                "bes.totallevel",
                BesLocalization.Text(
                    "$tag_bes_console_totallevel_description"),
                TotalLevel);

            new Terminal.ConsoleCommand(
                "bes.skillinfo",
                BesLocalization.Text(
                    "$tag_bes_console_skillinfo_description"),
                SkillInfo);

            new Terminal.ConsoleCommand(
                "bes.compat",
                BesLocalization.Text(
                    "$tag_bes_console_compat_description"),
                Compat);
        }

        private static void TotalLevel(Terminal.ConsoleEventArgs args)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                Print(
                    args,
                    BesLocalization.Text(
                        "$tag_bes_console_no_local_player"));
                return;
            }

            TotalLevelSnapshot snapshot = TotalLevelService.Get(player);
            // Progress01 is a 0 to 1 fraction shown as a percentage with one decimal, so 0.425
            // prints as 42.5.
            Print(
                args,
                BesLocalization.Format(
                    "$tag_bes_console_totallevel_line",
                    snapshot.SkillsReworkedPrimary
                        ? BesLocalization.Text(
                            "$tag_bes_progression_skillsreworked")
                        : BesLocalization.Text(
                            "$tag_bes_progression_native"),
                    snapshot.ContinuousLevel.ToString("0.000"),
                    snapshot.WholeLevel,
                    (snapshot.Progress01 * 100f).ToString("0.0"),
                    snapshot.SkillCount));
            // The secondary average is printed only when Skills Reworked supplies the primary
            // total.
            if (snapshot.SkillsReworkedPrimary)
            {
                Print(
                    args,
                    BesLocalization.Format(
                        "$tag_bes_console_secondary_average",
                        snapshot.SecondarySkillAverage.ToString("0.000")));
            }
        }

        private static void SkillInfo(Terminal.ConsoleEventArgs args)
        {
            // args[0] holds the command name, so the skill identifier is args[1]; anything after
            // it is not read.
            if (args.Length < 2)
            {
                Print(
                    args,
                    BesLocalization.Text(
                        "$tag_bes_console_skillinfo_usage"));
                return;
            }

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                Print(
                    args,
                    BesLocalization.Text(
                        "$tag_bes_console_no_local_player"));
                return;
            }

            // An identifier that resolves to nothing is echoed back in the unknown-skill message.
            if (!TryResolve(args[1], out Skills.SkillType type))
            {
                Print(
                    args,
                    BesLocalization.Format(
                        "$tag_bes_console_unknown_skill",
                        args[1]));
                return;
            }

            // A disabled custom skill is reported by name and numeric id and no level is read for
            // it; identifiers of the game's own skills always pass this check.
            if (BrivovelSkillSystem.IsCustomSkill(type) &&
                !BrivovelSkillSystem.IsSkillEnabled(type))
            {
                string disabledName = type.ToString();
                if (BrivovelSkillSystem.TryGetCustomSkill(type, out BaseSkill disabledSkill) &&
                    disabledSkill != null)
                    disabledName = disabledSkill.LocalizedName;
                Print(
                    args,
                    BesLocalization.Format(
                        "$tag_bes_console_skill_disabled_with_id",
                        disabledName,
                        (int)type));
                return;
            }

            Skills skills = player.GetSkills();
            // A null Skills component or skill ends the command with the unavailable message.
            Skills.Skill skill = skills != null ? skills.GetSkill(type) : null;
            if (skill == null)
            {
                Print(
                    args,
                    BesLocalization.Format(
                        "$tag_bes_console_skill_unavailable",
                        type));
                return;
            }

            float progress = 0f;
            // An exception here leaves progress at 0 instead of aborting the report.
            try { progress = skill.GetLevelPercentage(); } catch { }
            int floor = SkillFloorSystem.GetUnlockedFloor(player, type);
            bool managed = Compatibility
                .SkillsReworkedCompat.IsManaged(type);
            // The effective level from SkillRuntime, printed beside the stored m_level so the two
            // can be compared.
            float effective = SkillRuntime.GetLevel(player, type, true);

            string skillName = type.ToString();
            if (BrivovelSkillSystem.TryGetCustomSkill(type, out BaseSkill baseSkill) &&
                baseSkill != null)
                skillName = baseSkill.LocalizedName;
            // The arguments fill the token's placeholders by position, so reordering them needs
            // the same change in every translation of $tag_bes_console_skillinfo_line. A
            // placeholder beyond the last argument makes Format return the raw text.
            Print(
                args,
                BesLocalization.Format(
                    "$tag_bes_console_skillinfo_line",
                    skillName,
                    (int)type,
                    skill.m_level.ToString("0.###"),
                    effective.ToString("0.###"),
                    (progress * 100f).ToString("0.0"),
                    floor,
                    managed,
                    managed
                        ? Compatibility.SkillsReworkedCompat.GetAttributeName(type)
                        : BesLocalization.Text("$tag_bes_not_applicable"),
                    SkillRuntime.SignedFactor(player, type).ToString("0.###")));
        }

        /// <summary>
        /// The same positional rule holds here: fourteen values feed $tag_bes_console_compat_line
        /// in exactly this order.
        /// </summary>
        private static void Compat(Terminal.ConsoleEventArgs args)
        {
            Print(
                args,
                BesLocalization.Format(
                    "$tag_bes_console_compat_line",
                    PellaRen.Compatibility.ModPresenceCompat.IsBaoActive,
                    PellaRen.Compatibility.ModPresenceCompat.IsMonsterMayhemActive,
                    PellaRen.Compatibility.SkillsReworkedCompat.IsActive,
                    PellaRen.Compatibility.SkillsReworkedCompat.Version,
                    PellaRen.Compatibility.ModPresenceCompat.IsDualMasteryActive,
                    PellaRen.Compatibility.ModPresenceCompat.IsBetterArcheryActive,
                    PellaRen.Compatibility.OdinHorseCompat.IsActive,
                    PellaRen.Compatibility.OdinHorseCompat.Version,
                    PellaRen.Compatibility.OdinHorseCompat.BindingStatus,
                    PellaRen.Compatibility.ModPresenceCompat.IsWindstrideBowAnimationsActive,
                    PellaRen.Compatibility.NegativeSkillsCompat.IsActive,
                    PellaRen.Compatibility.RuneforgingCompat.SkillId,
                    PellaRen.Compatibility.SkillsReworkedCompat.BindingStatus,
                    Launch.PluginVersion));
        }

        private static bool TryResolve(string raw, out Skills.SkillType type)
        {
            // Numeric text such as 15002 and names in any letter case both resolve; on failure
            // type is left as None.
            return BrivovelSkillSystem.TryResolveSkillIdentifier(raw, out type);
        }

        private static void Print(Terminal.ConsoleEventArgs args, string text)
        {
            // With a context, output goes to the terminal that ran the command; otherwise the
            // global console is used, and with neither the text is dropped.
            if (args != null && args.Context != null)
                args.Context.AddString(text);
            else if (Console.instance != null)
                Console.instance.Print(text);
        }
    }
}
