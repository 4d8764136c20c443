/*
 * Checks the static table in Defs against the model ids the view draws, and the rules that tie its
 * entries together: factions, build menus, hotkeys, commanders, and the roles each with the stats
 * it needs. Every test only reads Defs, so the tests can run in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FluxWar.Sim;
using Xunit;

namespace FluxWar.Tests
{
    public class DefsTests
    {
        // Every case of Models.Build (src/Assets/Scripts/View/Models.cs).
        static readonly string[] ModelIds =
        {
            "architect", "drone", "skitter", "warden", "lobber", "extractor", "generator", "capacitor", "foundry", "bastion", "crane", "dish",
            "prime", "weaver", "flicker", "prism", "lancer", "siphon", "reactor", "cell", "forge", "lens",
            "rigger", "flakker", "brute", "rattler", "kite", "talon", "anvil", "walkeryard", "airstrip", "skyguard",
            "tender", "glint", "bulwark", "skimmer", "wisp", "shard", "lumen", "loom", "spire", "beacon", "trellis", "halo",
        };

        [Fact]
        public void EveryModelIdIsADefOfAFaction()
        {
            foreach (var id in ModelIds)
            {
                var d = Defs.Get(id);
                Assert.Equal(id, d.Id);
                Assert.True(Defs.Factions.ContainsKey(d.Faction), id);
            }
            // Both sides are sorted, so order doesn't matter, but counts do: an id listed twice in
            // Defs.All, or one absent from ModelIds, fails the check.
            Assert.Equal(ModelIds.OrderBy(i => i), Defs.All.Select(d => d.Id).OrderBy(i => i));
            Assert.Throws<KeyNotFoundException>(() => Defs.Get("nonesuch"));
            Assert.Equal(Defs.Factions.Count, Defs.FactionList.Count);
            // Assert.Same checks reference identity, so the list and the dictionary must hold the
            // very same faction objects, not equal copies.
            Assert.All(Defs.FactionList, f => Assert.Same(f, Defs.Factions[f.Id]));
            Assert.Contains("lattice", Defs.Factions.Keys);
        }

        [Fact]
        public void BuildersPlaceStructuresFactoriesMakeUnitsOfTheirFaction()
        {
            foreach (var d in Defs.All.Where(d => d.BuildOptions != null))
            {
                // A def with a build menu is exactly one of factory or unit. A unit that builds
                // places structures, and a factory that builds makes units.
                Assert.True(d.Factory != d.IsUnit, d.Id);
                foreach (var o in d.BuildOptions)
                {
                    var b = Defs.Get(o);
                    // A factory lists only units, and a mobile builder lists only non-units. Each
                    // option must also belong to the builder's faction and cost both work and ore.
                    Assert.Equal(d.Factory, b.IsUnit);
                    Assert.Equal(d.Faction, b.Faction);
                    Assert.True(b.Work > 0 && b.Ore > 0, o);
                }
            }
            // && binds tighter than ||, so this selects all factories, plus units with build power
            // and no special role. Every one of these must have a menu.
            Assert.All(Defs.All.Where(d => d.Factory || d.IsUnit && d.BuildPower > 0 && d.Role == Role.None),
                d => Assert.NotNull(d.BuildOptions));
        }

        [Fact]
        public void HotkeysAreDistinctKeyNamesOnEveryCard()
        {
            // At most five options per card get keys. With seven options exactly five carry keys;
            // with three, all three do. No key may repeat on a card.
            var keys = new[] { "Z", "X", "B", "C", "V" };
            foreach (var d in Defs.All.Where(d => d.BuildOptions != null))
            {
                var hot = d.BuildOptions.Select(Defs.Get).Where(o => o.Hotkey != null).Select(o => o.Hotkey).ToList();
                Assert.All(hot, k => Assert.Contains(k, keys));
                Assert.Equal(hot.Count, hot.Distinct().Count());
                Assert.Equal(Math.Min(d.BuildOptions.Length, keys.Length), hot.Count);
            }
        }

        [Fact]
        public void EachFactionHasACommanderAndTheRolesTheViewShows()
        {
            foreach (var f in Defs.FactionList)
            {
                // Single throws on zero commanders or on two, so each faction has exactly one.
                var c = Defs.All.Single(d => d.Faction == f.Id && d.Commander);
                Assert.True(c.IsUnit && c.Weapon != null && c.BlastDamage > 0 && c.BuildOptions.Length > 0, c.Id);
            }
            // Each of these roles must be held by at least one def, in any faction.
            foreach (var r in new[] { Role.MetalExtractor, Role.EnergyReceiver, Role.Radar, Role.HealWunder, Role.NanoTower, Role.Barracks, Role.Depot })
                Assert.Contains(Defs.All, d => d.Role == r);
            Assert.All(Defs.All.Where(d => d.Role == Role.MetalExtractor), d => Assert.True(d.NeedsDeposit && d.OreIncome > 0));
            Assert.All(Defs.All.Where(d => d.Role == Role.Radar), d => Assert.True(d.RadarRange > 0));
            Assert.All(Defs.All.Where(d => d.Role == Role.NanoTower || d.Role == Role.HealWunder), d => Assert.True(d.BuildRange > 0 && d.BuildPower > 0));
        }
    }
}
