using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NoteCaddy.Business;
using RennoRio.Business;
using RennoRio.Business.Database;
using Xunit;

namespace NoteCaddy.Tests
{
    public class ColorTests
    {
        private static string Rule(string description, bool isInactive, params string[] ranges)
        {
            return "<ColorDefinition><Description>" + description + "</Description><Prefix>" + description + "</Prefix><Priority>1</Priority>"
                + "<IsInactive>" + (isInactive ? "true" : "false") + "</IsInactive><ColorStatRanges>"
                + string.Concat(ranges.Select(r => r.Split(':')).Select(r => "<ColorStatRange><StatName>" + r[0] + "</StatName><Minimum>" + r[1] + "</Minimum><Maximum>" + r[2] + "</Maximum></ColorStatRange>"))
                + "</ColorStatRanges></ColorDefinition>";
        }

        private static CaddyModel ModelWithRules(params string[] rules)
        {
            string folder = ModelBehindGate.NewFolder();
            CaddyModel model = ModelBehindGate.Create(Path.Combine(folder, "NoteCaddyDefinitions"), folder, false);
            if (rules.Length > 0)
            {
                File.WriteAllText(Path.Combine(folder, "ColorDefinitions.xml"), "<ColorManager><Definitions>" + string.Concat(rules) + "</Definitions></ColorManager>");
            }
            model.LoadColorDefinitions();
            return model;
        }

        [Fact]
        public void LoadColorDefinitionsWritesDefaultsThenSplitsActiveFromInactive()
        {
            CaddyModel model = ModelWithRules();
            Assert.True(File.Exists(Path.Combine(model.OutputPath, "ColorDefinitions.xml")));
            Assert.Equal(5, model.ActiveColorDefinitions.Count);
            Assert.Empty(model.InactiveColorDefinitions);
            Assert.Contains(model.ActiveColorDefinitions, d => d.BadgeIndex == 11 && d.ColorStatRanges.Any(r => r.StatName == "VPIP" && r.Minimum == 40));
            Assert.Contains(model.ActiveColorDefinitions, d => d.BadgeIndex == -1);
            Assert.Equal(5, GlobalController.ActiveColorDefinitions.Count);

            model = ModelWithRules(Rule("On", false, "VPIP:0:100"), Rule("Off", true, "VPIP:0:100"));
            Assert.Equal(new[] { "On" }, model.ActiveColorDefinitions.Select(d => d.Description));
            Assert.Equal(new[] { "Off" }, model.InactiveColorDefinitions.Select(d => d.Description));
        }

        [Fact]
        public void FindBrokenDefinitionsDeactivatesOnlyRulesWithoutAnyKnownStat()
        {
            CaddyModel model = ModelWithRules(Rule("Unknown", false, "Fold to 3Bet:0:50"), Rule("Partly", false, "VPIP:0:50", "Fold to 3Bet:0:50"), Rule("NoRanges", false));
            model.statsTypesRequested += (s, e) => e.Stats = new List<HM2Stat> { new HM2Stat { Name = "VPIP", DisplayName = "VP$IP" } };

            model.FindBrokenDefinitions();

            Assert.Equal(new[] { "Unknown" }, model.BrokenColorDefinitions);
            Assert.Equal(new[] { "Partly", "NoRanges" }, model.ActiveColorDefinitions.Select(d => d.Description));
            Assert.True(model.InactiveColorDefinitions.Single().IsInactive);
        }

        [Fact]
        public void StatRangesReadTheirOwnStatAndHoldTheirBoundsInclusive()
        {
            PlayerStats stats = new PlayerStats { Vpip = 40, BetRaisePre = 20, WinRate = -5, VpipSample = 120 };
            string failed;
            ColorDefinition all = ModelWithRules(Rule("All", false, "VPIP:40:40", "PFR:20:20", "BB/100:-5:-5", "Hands:120:120")).ActiveColorDefinitions[0];
            Assert.True(all.IsStatsMeetCriteria("Anna", Sites.PokerStars, stats, new List<AbstractPostgre>(), false, out failed, true));
            Assert.Equal("", failed);

            ColorDefinition pfr = ModelWithRules(Rule("Pfr", false, "VPIP:0:100", "PFR:21:100")).ActiveColorDefinitions[0];
            Assert.False(pfr.IsStatsMeetCriteria("Anna", Sites.PokerStars, stats, new List<AbstractPostgre>(), false, out failed, true));
            Assert.StartsWith("PFR 20", failed);
        }
    }
}
