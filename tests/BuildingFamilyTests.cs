using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

public class BuildingFamilyTests
{
    sealed class Game
    {
        readonly Play play = new Play();
        public readonly System.Text.StringBuilder Output = new System.Text.StringBuilder();

        // A new campaign; Esc closes the message it opens with.
        public Game()
        {
            Run(Play.NewCampaign + "key Escape");
        }

        public void Run(string script)
        {
            Output.Append(play.Do(script));
        }

        // The game's own placing; byPlayer runs what follows a placement by hand (events, quests, cluster check).
        public Building Build(string id, int x, int y, int angle = 0, int z = 0, bool byPlayer = false)
        {
            return ActiveComponent.Controller.MapController.Build(new Vector3Int(x, y, z), angle, Logic.GetCraftableObject(id), byPlayer);
        }

        public static Building At(int x, int y, int z = 0) => Map.MapLayers[z].Buildings[x, y];
    }

    // Reads a field or property of a building or window: many of the game's classes and members are internal.
    static object F(object o, string name)
    {
        const System.Reflection.BindingFlags Any = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public |
                                                   System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly;
        for (var t = o.GetType(); t != null; t = t.BaseType)
        {
            var f = t.GetField(name, Any);
            if (f != null) return f.GetValue(o);
            var p = t.GetProperty(name, Any);
            if (p != null) return p.GetValue(o);
        }
        throw new MissingMemberException(o.GetType().Name, name);
    }

    static Data D => ActiveComponent.Model.CurrentData;

    static ItemData ItemOn(int x, int y) => (Game.At(x, y) as Transporter)?.TPocket.Item;

    // A cell of the start territory with no building and no water on either layer.
    static bool Free(int x, int y)
    {
        var d = ActiveComponent.Model.CurrentData;
        if (x < 0 || y < 0 || x >= d.Territories.GetLength(0) || y >= d.Territories.GetLength(1)) return false;
        if (d.Territories[x, y] != 0) return false;
        for (int z = 0; z < 2; z++)
        {
            string biom = d.Bioms[z][x, y] ?? "";
            if (Game.At(x, y, z) != null || biom.Contains("OCEAN") || biom == "IMPASSABLE") return false;
        }
        return true;
    }

    static bool FreeBlock(int x1, int y1, int x2, int y2)
    {
        for (int x = x1; x <= x2; x++) for (int y = y1; y <= y2; y++) if (!Free(x, y)) return false;
        return true;
    }

    // The lower left cell of a free w x h block of land in the start territory, near the player but not on him.
    static Vector2Int Area(int w, int h)
    {
        for (int r = 2; r < 60; r++)
            for (int x0 = 128 - r; x0 <= 128 + r; x0++)
                for (int y0 = 128 - r; y0 <= 128 + r; y0++)
                {
                    if (Math.Max(Math.Abs(x0 - 128), Math.Abs(y0 - 128)) != r) continue;
                    if (x0 <= 128 && 128 < x0 + w && y0 <= 128 && 128 < y0 + h) continue;
                    if (FreeBlock(x0, y0, x0 + w - 1, y0 + h - 1)) return new Vector2Int(x0, y0);
                }
        throw new InvalidOperationException("no free block " + w + "x" + h);
    }

    // The cell nearest the player that fits.
    static Vector2Int FindCell(Func<int, int, bool> fits)
    {
        for (int r = 2; r < 80; r++)
            for (int x = 128 - r; x <= 128 + r; x++)
                for (int y = 128 - r; y <= 128 + r; y++)
                    if (Math.Max(Math.Abs(x - 128), Math.Abs(y - 128)) == r && fits(x, y)) return new Vector2Int(x, y);
        throw new InvalidOperationException("no cell fits");
    }

    // The resource of that kind in the start territory, nearest the player, that fits.
    static Vector3Int FindResource(string id, Func<int, int, bool> fits)
    {
        var list = ActiveComponent.Model.CurrentData.BuildingsDict[id].OrderBy(b => Math.Abs(b.Coordinate.x - 128) + Math.Abs(b.Coordinate.y - 128));
        foreach (var b in list)
            if (ActiveComponent.Model.CurrentData.Territories[b.Coordinate.x, b.Coordinate.y] == 0 && fits(b.Coordinate.x, b.Coordinate.y)) return b.Coordinate;
        throw new InvalidOperationException("no " + id + " with room");
    }

    // A cat gate sends customers, one a tick while the tutorial runs, onto the conveyor at its exit.
    [Fact]
    public void CatGateSendsCustomersOntoItsConveyor()
    {
        var g = new Game();
        var a = Area(6, 2);
        g.Build("CAT_ORIGIN", a.x + 1, a.y + 1);
        for (int x = a.x + 2; x < a.x + 6; x++) g.Build("TRANSPORTER", x, a.y);

        g.Run("seconds 2");

        var cats = Enumerable.Range(a.x + 2, 4).Select(x => ItemOn(x, a.y)).OfType<CatData>().ToList();
        Assert.NotEmpty(cats);
        Assert.All(cats, c =>
        {
            Assert.Equal("CAT", c.Id);
            Assert.NotNull(c.BaseCat);
            Assert.NotEmpty(c.DesiredItems);
            Assert.All(c.DesiredItems.Keys, item => Assert.Contains(ActiveComponent.StaticData.Items, i => i.Id == item));
        });
        Assert.Equal(0, UnityEngine.Headless.ExceptionCount);
    }

    // A gate whose exit is blocked keeps its one cat and makes no other.
    [Fact]
    public void CatGateWithBlockedExitKeepsItsCat()
    {
        var g = new Game();
        var a = Area(3, 2);
        var gate = g.Build("CAT_ORIGIN", a.x + 1, a.y + 1);
        g.Build("HEDGE", a.x + 2, a.y);
        g.Run("seconds 1");
        var first = gate.PocketRef.PeekItem();

        g.Run("seconds 3");

        Assert.IsType<CatData>(first);
        Assert.Same(first, gate.PocketRef.PeekItem());
        Assert.True(Game.At(a.x + 2, a.y).PocketRef.IsEmpty());
    }

    const string AdvWindow = "UI/AdvertisementWindow/Panel";

    // The player picks a cat type and a price per cat in the gate's window; the gate pays for every cat of that
    // type it meets and sends the ones the banner won onto its conveyor.
    [Fact]
    public void AdvertisingGateSummonsTheChosenCatsForMoney()
    {
        var g = new Game();
        var a = Area(7, 5);
        g.Build("CAT_ORIGIN", a.x + 1, a.y + 4);
        g.Build("TRANSPORTER", a.x + 2, a.y + 3);
        g.Build("CAT_EXIT", a.x + 3, a.y + 3);
        var gate = g.Build("CAT_ORIGIN_2", a.x + 1, a.y + 1);
        for (int x = a.x + 2; x < a.x + 6; x++) g.Build("TRANSPORTER", x, a.y);
        g.Build("HEDGE", a.x + 6, a.y);
        g.Run("seconds 3");
        string firstSeen = D.ObservedCatsAndRequestsByTier.Keys.First();

        g.Run($"cell {a.x + 1} {a.y + 1}\npress 0\nrelease 0\nprint {AdvWindow}/AdvertisementProcess/WarningText\n" +
              $"click {AdvWindow}/CatSelected/Cats/Viewport/Content/CatPrototype(Clone)\n" +
              $"type {AdvWindow}/AdvertisementCost/MoneyField 50\nprint {AdvWindow}/AdvertisementCost/MoneyField\n" +
              $"type {AdvWindow}/AdvertisementCost/MoneyField 10\nseconds 15");

        Assert.Contains("WarningText: Choose the cats to advertise for.", g.Output.ToString());
        Assert.Contains("MoneyField: [10]", g.Output.ToString());
        Assert.Equal(new[] { firstSeen }, (List<string>)F(gate, "CatRequests"));
        Assert.Equal(10, (int)F(gate, "MoneyPerCat"));
        var tries = ((System.Collections.IEnumerable)F(gate, "CatAdvDatas")).Cast<CatAdvData>().ToList();
        Assert.Contains(tries, t => t.CorrectType && t.Result);
        Assert.Equal(10 * tries.Count(t => t.CorrectType), D.AdvMoneyBurned);
        Assert.Equal(100 - D.AdvMoneyBurned, D.Money);
        var summoned = Enumerable.Range(a.x + 2, 4).Select(x => ItemOn(x, a.y)).OfType<CatData>().ToList();
        Assert.Equal(D.TotalAdvCatsSummoned, summoned.Count + (gate.PocketRef.IsEmpty() ? 0 : 1));
        Assert.All(summoned, c => Assert.Equal(firstSeen, c.BaseCat.BaseCatType));

        // The item advertising gate is placed with its brush from the tool bar.
        D.CraftedBuildings["ITEM_ADV_GATE"] = 1;
        ActiveComponent.Model.OnCraftedBuildingsUpdated.Invoke();
        var b = Area(3, 2);
        int exceptions = UnityEngine.Headless.ExceptionCount;
        g.Run($"frames 1\nclick Tools/Panel/Panel/ITEM_ADV_GATE/Button\ncell {b.x + 1} {b.y + 1}\nframes 5\npress 0\nrelease 0\nkey Escape");
        Assert.Equal("ITEM_ADV_GATE", Game.At(b.x + 1, b.y + 1)?.Data.Id);
        Assert.Equal(exceptions, UnityEngine.Headless.ExceptionCount);
    }

    // Cats that leave through an exit are recorded by type (a "new cat" event the first time) and the gate goes
    // on sending; a ruined cat archive gives its research cube (on the player's click) only once a monument stands.
    [Fact]
    public void CatsLeaveThroughTheExitAndArchivesGiveCubes()
    {
        var g = new Game();
        var a = Area(11, 4);
        var gate = g.Build("CAT_ORIGIN", a.x + 1, a.y + 1);
        g.Build("TRANSPORTER", a.x + 2, a.y);
        g.Build("CAT_EXIT", a.x + 3, a.y);
        // Archives are ruins the map generator places and fills with a cube; here one is placed and filled the same way.
        var archive = (CatArchive)g.Build("CAT_ARCHIVE", a.x + 6, a.y + 2);
        archive.CubeCategory = "LOGISTICS";
        g.Run("seconds 3");

        Assert.NotEmpty(D.ObservedCatsAndRequestsByTier);
        foreach (string type in D.ObservedCatsAndRequestsByTier.Keys)
            Assert.Contains(D.Events, e => e is NewCatEvent && e.Key == type);
        var waiting = gate.PocketRef.PeekItem();
        g.Run("seconds 1");
        Assert.NotNull(waiting);
        Assert.NotSame(waiting, gate.PocketRef.PeekItem());

        int cubes = D.CubesCollected["LOGISTICS"];
        g.Run($"cell {a.x + 6} {a.y + 2}\npress 0\nrelease 0");
        Assert.Contains(D.Events, e => e is CubeNotCollected);
        Assert.False(archive.CubeRemoved);

        g.Build("MONUMENT", a.x + 9, a.y + 1);
        g.Run("frames 2\npress 0\nrelease 0");
        Assert.True(archive.CubeRemoved);
        Assert.Equal(cubes + 1, D.CubesCollected["LOGISTICS"]);
        Assert.Contains(D.Events, e => e is CubeCollected);
    }

    // Conveyors carry a cat one cell a tick; a tunnel takes it down to the underground layer, where a conveyor
    // brings it to a second tunnel that lifts it back to the surface.
    [Fact]
    public void ConveyorsAndTunnelsCarryCatsBetweenLayers()
    {
        var g = new Game();
        var a = Area(8, 2);
        g.Build("CAT_ORIGIN", a.x + 1, a.y + 1);
        g.Build("TRANSPORTER", a.x + 2, a.y);
        var down = g.Build("TUNNEL", a.x + 3, a.y);
        var under = g.Build("TRANSPORTER", a.x + 4, a.y, 0, 1);
        var up = g.Build("TUNNEL", a.x + 5, a.y, 0, 1);
        g.Build("TRANSPORTER", a.x + 6, a.y);
        g.Build("HEDGE", a.x + 7, a.y);

        Assert.Equal(new Vector3Int(a.x + 4, a.y, 1), down.outputs[0]);
        Assert.Equal(new Vector3Int(a.x + 6, a.y, 0), up.outputs[0]);
        g.Run("seconds 4");

        Assert.IsType<CatData>(ItemOn(a.x + 6, a.y));
        Assert.Same(under, Game.At(a.x + 4, a.y, 1));
        Assert.Null(Game.At(a.x + 4, a.y, 0));
        Assert.Equal(0, UnityEngine.Headless.ExceptionCount);
    }

    // A cross-router lets two flows cross: cotton entering its lower cell leaves by the upper exit, cats
    // entering the upper cell leave by the lower one.
    [Fact]
    public void CrossRouterLetsTwoFlowsCross()
    {
        var g = new Game();
        var t = FindResource("COTTON_TREE", (x, y) => FreeBlock(x + 1, y, x + 7, y + 2));
        g.Build("COTTON_MAKER", t.x + 1, t.y);
        g.Build("TRANSPORTER", t.x + 2, t.y);
        g.Build("TRANSPORTER", t.x + 3, t.y);
        g.Build("CAT_ORIGIN", t.x + 2, t.y + 2);
        g.Build("TRANSPORTER", t.x + 3, t.y + 1);
        g.Build("CROSSROUTER", t.x + 4, t.y + 1);
        for (int y = t.y; y <= t.y + 1; y++)
        {
            g.Build("TRANSPORTER", t.x + 5, y);
            g.Build("TRANSPORTER", t.x + 6, y);
            g.Build("HEDGE", t.x + 7, y);
        }

        g.Run("seconds 8");

        var upper = new[] { ItemOn(t.x + 5, t.y + 1), ItemOn(t.x + 6, t.y + 1) }.Where(i => i != null).ToList();
        var lower = new[] { ItemOn(t.x + 5, t.y), ItemOn(t.x + 6, t.y) }.Where(i => i != null).ToList();
        Assert.NotEmpty(upper);
        Assert.All(upper, i => Assert.Equal("COTTON", i.Id));
        Assert.Equal(2, lower.Count);
        Assert.All(lower, i => Assert.IsType<CatData>(i));
    }

    // Optic cables join the buildings they touch into one cluster, across layers through a tunnel cable; a
    // building the cables don't reach stays in a cluster of its own.
    [Fact]
    public void OpticCablesJoinBuildingsIntoOneCluster()
    {
        var g = new Game();
        var a = Area(9, 2);
        var storage = g.Build("DATA_STORAGE", a.x + 1, a.y + 1);
        g.Build("OPTIC_CABLE", a.x + 2, a.y, 0, 0, true);
        g.Build("TUNNEL_CABLE", a.x + 3, a.y, 0, 0, true);
        g.Build("OPTIC_CABLE", a.x + 4, a.y, 0, 1, true);
        var shop = g.Build("SHOP", a.x + 6, a.y + 1, 0, 1, true);
        var lonely = g.Build("SHOP", a.x + 8, a.y + 1, 0, 0, true);

        Assert.NotEqual(-1, storage.ClusterId);
        Assert.Equal(storage.ClusterId, shop.ClusterId);
        Assert.Equal(storage.ClusterId, Game.At(a.x + 3, a.y, 1).ClusterId);
        Assert.NotEqual(storage.ClusterId, lonely.ClusterId);
    }

    // A splitter fed at its lower cell, its two exits (outputs[0] the lower, outputs[1] the upper) each leading over
    // two conveyors to a sink; Sample() notes what stands on each branch.
    sealed class SplitterRig
    {
        public Building Splitter;
        public int Y;
        public readonly HashSet<ItemData> Lower = new HashSet<ItemData>(), Upper = new HashSet<ItemData>();
        int X => Splitter.Coordinate.x;

        public void Sample()
        {
            for (int x = X + 1; x <= X + 2; x++)
            {
                if (ItemOn(x, Y) is ItemData low) Lower.Add(low);
                if (ItemOn(x, Y + 1) is ItemData high) Upper.Add(high);
            }
        }

        public void Clear()
        {
            Lower.Clear();
            Upper.Clear();
        }
    }

    static SplitterRig CatRig(Game g, string splitter)
    {
        var a = Area(7, 3);
        g.Build("CAT_ORIGIN", a.x + 1, a.y + 1);
        g.Build("TRANSPORTER", a.x + 2, a.y);
        var rig = new SplitterRig { Y = a.y, Splitter = g.Build(splitter, a.x + 3, a.y + 1) };
        for (int y = a.y; y <= a.y + 1; y++)
        {
            g.Build("TRANSPORTER", a.x + 4, y);
            g.Build("TRANSPORTER", a.x + 5, y);
            g.Build("CAT_EXIT", a.x + 6, y);
        }
        return rig;
    }

    // Items come out of a stock: a manipulator puts them on the conveyor to the splitter; both exits end in a stock.
    static SplitterRig StockRig(Game g, string splitter, params ItemData[] items)
    {
        var a = Area(9, 3);
        var stock = g.Build("STOCK", a.x + 1, a.y + 1);
        foreach (var item in items) stock.AddItem(item, new Vector3Int(a.x + 1, a.y, 0));
        g.Build("MANIPULATOR", a.x + 2, a.y);
        g.Build("TRANSPORTER", a.x + 3, a.y);
        var rig = new SplitterRig { Y = a.y, Splitter = g.Build(splitter, a.x + 4, a.y + 1) };
        for (int y = a.y; y <= a.y + 1; y++)
        {
            g.Build("TRANSPORTER", a.x + 5, y);
            g.Build("TRANSPORTER", a.x + 6, y);
        }
        g.Build("STOCK", a.x + 8, a.y + 1);
        return rig;
    }

    static void Watch(Game g, int ticks, params SplitterRig[] rigs)
    {
        for (int i = 0; i < ticks; i++)
        {
            g.Run("seconds 0.5");
            foreach (var rig in rigs) rig.Sample();
        }
    }

    static IEnumerable<CatData> Cats(IEnumerable<ItemData> items) => items.Cast<CatData>();

    // Each splitter sends cats to the exit its rule picks; clicking the cell before an exit changes the rule
    // (which exit is the chosen one) as the code of each kind says.
    [Fact]
    public void SplittersSortCatsByTheirRules()
    {
        var g = new Game();
        var plain = CatRig(g, "SPLITTER");
        var reverse = CatRig(g, "REVERSE_SPLITTER");
        var byType = CatRig(g, "CAT_SPLITTER");
        var byLoyalty = CatRig(g, "LOYALTY_SPLITTER");
        var byWish = CatRig(g, "ITEM_ML_SPLITTER");
        var rigs = new[] { plain, reverse, byType, byLoyalty, byWish };
        var lowerExit = reverse.Splitter.outputs[0];
        g.Run($"cell {reverse.Splitter.Coordinate.x} {reverse.Y}\npress 0\nrelease 0");
        // The cats come in random kinds: watch until each branch that should get some has had its own.
        for (int i = 0; i < 8 && (new[] { plain.Lower, plain.Upper, reverse.Lower, reverse.Upper, byType.Lower, byLoyalty.Upper }.Any(b => b.Count == 0) ||
                                  byWish.Lower.Count + byWish.Upper.Count == 0); i++)
            Watch(g, 16, rigs);

        Assert.NotEmpty(plain.Lower);
        Assert.NotEmpty(plain.Upper);
        Assert.Equal(lowerExit, reverse.Splitter.outputs[1]);
        Assert.Equal(1, (int)F(reverse.Splitter, "curCheckExit"));
        Assert.NotEmpty(reverse.Lower);
        Assert.NotEmpty(reverse.Upper);
        Assert.NotEmpty(byType.Lower);
        Assert.All(Cats(byType.Lower), c => Assert.Equal("CAT", c.BaseCat.BaseCatType));
        Assert.All(Cats(byType.Upper), c => Assert.NotEqual("CAT", c.BaseCat.BaseCatType));
        Assert.NotEmpty(byLoyalty.Upper);
        Assert.All(Cats(byLoyalty.Upper), c => Assert.True(c.LoyaltyLevel < 1 && !c.Legendary));
        Assert.All(Cats(byLoyalty.Lower), c => Assert.True(c.LoyaltyLevel >= 1 || c.Legendary));
        Assert.All(Cats(byWish.Lower), c => Assert.Equal("FOOD", c.ItemsCategory));
        Assert.All(Cats(byWish.Upper), c => Assert.NotEqual("FOOD", c.ItemsCategory));
        Assert.NotEmpty(byWish.Lower.Concat(byWish.Upper));

        // The upper cell of a sorting splitter swaps the exits.
        foreach (var rig in new[] { byType, byLoyalty })
        {
            g.Run($"cell {rig.Splitter.Coordinate.x} {rig.Y + 1}\npress 0\nrelease 0");
        }
        // The cats sent before the swap leave the branches first.
        g.Run("seconds 3");
        byType.Clear();
        byLoyalty.Clear();
        for (int i = 0; i < 8 && (byType.Upper.Count == 0 || byLoyalty.Lower.Count == 0); i++)
            Watch(g, 10, byType, byLoyalty);

        Assert.NotEmpty(byType.Upper);
        Assert.All(Cats(byType.Upper), c => Assert.Equal("CAT", c.BaseCat.BaseCatType));
        Assert.All(Cats(byType.Lower), c => Assert.NotEqual("CAT", c.BaseCat.BaseCatType));
        Assert.NotEmpty(byLoyalty.Lower);
        Assert.All(Cats(byLoyalty.Lower), c => Assert.True(c.LoyaltyLevel < 1 && !c.Legendary));
        Assert.Equal(0, UnityEngine.Headless.ExceptionCount);
    }

    // An item splitter sends its chosen item (metal, of any quality) to the chosen exit and anything else to the
    // other; a quality splitter sends there the items of at least its quality (1).
    [Fact]
    public void ItemAndQualitySplittersSortItems()
    {
        var g = new Game();
        ItemData[] Mix() => Enumerable.Range(0, 3)
            .SelectMany(i => new[] { new ItemData("METAL", 1), new ItemData("COTTON", 0), new ItemData("METAL", 0) }).ToArray();
        var byItem = StockRig(g, "ITEM_SPLITTER", Mix());
        var byQuality = StockRig(g, "QUALITY_SPLITTER", Mix());

        Watch(g, 50, byItem, byQuality);

        Assert.Equal(new[] { 0, 1 }, byItem.Lower.Select(i => i.Quality).Distinct().OrderBy(q => q));
        Assert.All(byItem.Lower, i => Assert.Equal("METAL", i.Id));
        Assert.NotEmpty(byItem.Upper);
        Assert.All(byItem.Upper, i => Assert.Equal("COTTON", i.Id));
        Assert.NotEmpty(byQuality.Lower);
        Assert.All(byQuality.Lower, i => Assert.Equal(1, i.Quality));
        Assert.Equal(new[] { "COTTON", "METAL" }, byQuality.Upper.Select(i => i.Id).Distinct().OrderBy(id => id));
        Assert.All(byQuality.Upper, i => Assert.Equal(0, i.Quality));
    }

    // A line of cats from a gate to an exit; a manipulator turned to face down takes cats off the line and puts them
    // on a conveyor to a second exit. Sample() notes the cats taken and the cats that went past.
    sealed class ManipulatorRig
    {
        public Building Manipulator;
        public int X, Line, Branch;
        public readonly HashSet<CatData> Taken = new HashSet<CatData>(), Passed = new HashSet<CatData>();

        public void Sample()
        {
            for (int x = X + 4; x <= X + 5; x++)
                if (ItemOn(x, Branch) is CatData taken) Taken.Add(taken);
            for (int x = X + 5; x <= X + 6; x++)
                if (ItemOn(x, Line) is CatData passed) Passed.Add(passed);
        }
    }

    static ManipulatorRig CatLineRig(Game g, string manipulator)
    {
        int reach = manipulator == "LONG_MANIPULATOR" ? 2 : 1;
        var a = Area(8, 2 + 2 * reach + 1);
        int line = a.y + 2 * reach + 1;
        var rig = new ManipulatorRig { X = a.x, Line = line, Branch = line - 2 * reach };
        g.Build("CAT_ORIGIN", a.x + 1, line + 1);
        for (int x = a.x + 2; x <= a.x + 6; x++) g.Build("TRANSPORTER", x, line);
        g.Build("CAT_EXIT", a.x + 7, line);
        rig.Manipulator = g.Build(manipulator, a.x + 4, line - reach, 1);
        g.Build("TRANSPORTER", a.x + 4, rig.Branch);
        g.Build("TRANSPORTER", a.x + 5, rig.Branch);
        g.Build("CAT_EXIT", a.x + 6, rig.Branch);
        Assert.Equal(new Vector3Int(a.x + 4, line, 0), rig.Manipulator.inputs[0]);
        Assert.Equal(new Vector3Int(a.x + 4, rig.Branch, 0), rig.Manipulator.outputs[0]);
        return rig;
    }

    static void Watch(Game g, int ticks, params ManipulatorRig[] rigs)
    {
        for (int i = 0; i < ticks; i++)
        {
            g.Run("seconds 0.5");
            foreach (var rig in rigs) rig.Sample();
        }
    }

    // A manipulator (and a long one, over two cells) takes cats off a conveyor and puts them on another; the
    // smart one takes only its chosen cat type (the player's click picks the next type seen), the category one only
    // cats that want its item category, the loyalty one only cats of at least its loyalty.
    [Fact]
    public void ManipulatorsTakeWhatTheirKindTakes()
    {
        var g = new Game();
        var plain = CatLineRig(g, "MANIPULATOR");
        var longer = CatLineRig(g, "LONG_MANIPULATOR");
        var smart = CatLineRig(g, "SMART_MANIPULATOR");
        var byWish = CatLineRig(g, "ITEM_CATEGORY_MANIPULATOR");
        var byLoyalty = CatLineRig(g, "LOYALTY_MANIPULATOR");
        var rigs = new[] { plain, longer, smart, byWish, byLoyalty };

        for (int i = 0; i < 8 && (new[] { plain, longer, smart, byWish }.Any(r => r.Taken.Count == 0) ||
                                  !byWish.Passed.Any(c => c.ItemsCategory != "FOOD") || byLoyalty.Passed.Count == 0); i++)
            Watch(g, 20, rigs);

        Assert.NotEmpty(plain.Taken);
        Assert.NotEmpty(longer.Taken);
        Assert.NotEmpty(smart.Taken);
        Assert.All(smart.Taken, c => Assert.Equal("CAT", c.BaseCat.BaseCatType));
        Assert.NotEmpty(byWish.Taken);
        Assert.All(byWish.Taken, c => Assert.Equal("FOOD", c.ItemsCategory));
        Assert.Contains(byWish.Passed, c => c.ItemsCategory != "FOOD");
        Assert.Empty(byLoyalty.Taken.Where(c => c.LoyaltyLevel < 1 && !c.Legendary));
        Assert.NotEmpty(byLoyalty.Passed);

        g.Run($"cell {smart.Manipulator.Coordinate.x} {smart.Manipulator.Coordinate.y}\npress 0\nrelease 0");
        string chosen = (string)F(smart.Manipulator, "ObjectGrabType");
        var seen = Logic.GetObservedCatTypes();
        Assert.Equal(seen.SkipWhile(t => t != "CAT").Skip(1).Concat(seen).First(), chosen);
        g.Run("seconds 3");
        smart.Taken.Clear();
        Watch(g, 20, smart);
        Assert.All(smart.Taken, c => Assert.Equal(chosen, c.BaseCat.BaseCatType));
    }

    static IEnumerable<ItemData> ItemsOn(int x1, int x2, int y) =>
        Enumerable.Range(x1, x2 - x1 + 1).Select(x => ItemOn(x, y)).Where(i => i != null);

    // A collector takes cotton from the cotton trees at its inputs, one tier of a tree for each cotton; one at
    // an iron or copper vein or source makes metal or copper without end; a collector with no tree at its inputs
    // makes nothing.
    [Fact]
    public void CollectorsProduceFromTheirSources()
    {
        var g = new Game();
        var tree = FindResource("COTTON_TREE", (x, y) => FreeBlock(x + 1, y, x + 5, y));
        var trees = new[] { -1, 0, 1 }.SelectMany(dx => new[] { -1, 0, 1 }.Select(dy => Game.At(tree.x + 1 + dx, tree.y + dy)))
            .OfType<ResourceBuilding>().Where(b => b.Data.Id == "COTTON_TREE").ToList();
        int tiers = trees.Sum(t => t.Tier);
        g.Build("COTTON_MAKER", tree.x + 1, tree.y);
        for (int x = tree.x + 2; x <= tree.x + 4; x++) g.Build("TRANSPORTER", x, tree.y);
        g.Build("HEDGE", tree.x + 5, tree.y);

        // An iron or copper vein or source (they have no tiers), with room for the collector and its conveyors east
        // (or else west) of it; where the start territory has none with room, the test lays a metal source.
        var ores = new[] { "IRON_VEIN", "COPPER_VEIN", "METAL_SOURCE", "COPPER_SOURCE" }.SelectMany(id => D.BuildingsDict[id])
            .Where(v => D.Territories[v.Coordinate.x, v.Coordinate.y] == 0).ToList();
        int Reach(Building v) => v.Data.Width / 2 + 1;
        bool Room(Building v, int dir) => FreeBlock(Math.Min(v.Coordinate.x + Reach(v) * dir, v.Coordinate.x + (Reach(v) + 3) * dir), v.Coordinate.y,
            Math.Max(v.Coordinate.x + Reach(v) * dir, v.Coordinate.x + (Reach(v) + 3) * dir), v.Coordinate.y);
        var vein = ores.FirstOrDefault(v => Room(v, 1) || Room(v, -1));
        if (vein == null)
        {
            var s = Area(6, 1);
            vein = g.Build("METAL_SOURCE", s.x, s.y);
        }
        int dir = Room(vein, 1) ? 1 : -1, vx = vein.Coordinate.x + (Reach(vein) - 2) * dir, vy = vein.Coordinate.y;
        g.Build("METAL_MAKER", vx + 2 * dir, vy, dir > 0 ? 0 : 2);
        for (int k = 3; k <= 4; k++) g.Build("TRANSPORTER", vx + k * dir, vy, dir > 0 ? 0 : 2);
        g.Build("HEDGE", vx + 5 * dir, vy);

        var a = Area(3, 3);
        var idle = g.Build("COTTON_MAKER", a.x + 1, a.y + 1);
        g.Build("TRANSPORTER", a.x + 2, a.y + 1);

        g.Run("seconds 12");

        var cotton = ItemsOn(tree.x + 2, tree.x + 4, tree.y).ToList();
        Assert.NotEmpty(cotton);
        Assert.All(cotton, i => Assert.Equal("COTTON", i.Id));
        Assert.Equal(tiers - cotton.Count - (Game.At(tree.x + 1, tree.y).PocketRef.IsEmpty() ? 0 : 1), trees.Sum(t => t.Tier));
        var ore = new[] { ItemOn(vx + 3 * dir, vy), ItemOn(vx + 4 * dir, vy) };
        Assert.All(ore, i => Assert.Equal(vein.Data.Id.StartsWith("COPPER") ? "COPPER" : "METAL", i.Id));
        Assert.Same(vein, Game.At(vx + dir, vy));
        Assert.True(idle.PocketRef.IsEmpty());
        Assert.Null(ItemOn(a.x + 2, a.y + 1));
        Assert.Equal(0, UnityEngine.Headless.ExceptionCount);
    }

    // A fishing pier built into the sea fishes; its time is the receipt's time scaled by how fertile the sea
    // cells at its inputs are.
    [Fact]
    public void FishingPierFishesFromTheSea()
    {
        var g = new Game();
        var fish = ActiveComponent.StaticData.CollectBioms.Find(b => b.Id == "FISHING_WATER");
        var around = Logic.GetCraftableObject("FISHING_PIER").Inputs.Select(d => new Vector3Int(d[0], d[1], 0)).ToList();
        int time = Logic.GetReceipt("COLLECT_FISH").Time;
        float Catch(int x, int y) => around.Select(d => new Vector3Int(x, y, 0) + d)
            .Where(c => Game.At(c.x, c.y) == null && fish.Weights.ContainsKey(D.Bioms[0][c.x, c.y]))
            .Sum(c => D.Fertility[0][c.x, c.y] * fish.Weights[D.Bioms[0][c.x, c.y]]);
        var spots = new List<Vector2Int>();
        for (int x = 60; x < 200; x++)
            for (int y = 70; y < 185; y++)
                if (D.Territories[x, y] == 0 && Game.At(x, y) == null && fish.Weights.ContainsKey(D.Bioms[0][x, y]) && FreeBlock(x + 1, y, x + 3, y))
                    spots.Add(new Vector2Int(x, y));
        var shore = spots.OrderByDescending(p => Catch(p.x, p.y)).First();
        var pier = g.Build("FISHING_PIER", shore.x, shore.y);
        for (int x = shore.x + 1; x <= shore.x + 2; x++) g.Build("TRANSPORTER", x, shore.y);
        g.Build("HEDGE", shore.x + 3, shore.y);
        g.Run("seconds 1");

        int workTime = (int)F(pier, "WorkTime");
        Assert.Equal(Mathf.RoundToInt((float)time * around.Count / Catch(shore.x, shore.y)), workTime);
        g.Run($"seconds {workTime / 2 + 3}");

        Assert.Equal("FISH", ItemOn(shore.x + 2, shore.y)?.Id);
    }

    // Resources grow with time, on fertile and on barren ground: a young cotton tree turns into a cotton tree, and a
    // cotton tree cut down to a lower tier grows its tier back.
    [Fact]
    public void ResourcesGrow()
    {
        var g = new Game();
        var cells = new List<Vector2Int>();
        for (int x = 108; x < 148; x++)
            for (int y = 108; y < 148; y++)
                if (Free(x, y) && Math.Abs(x - 128) + Math.Abs(y - 128) > 2) cells.Add(new Vector2Int(x, y));
        var fertile = cells.OrderByDescending(c => D.Fertility[0][c.x, c.y]).First();
        var barren = cells.OrderBy(c => D.Fertility[0][c.x, c.y]).First();
        g.Build("SMALL_COTTON_TREE", fertile.x, fertile.y);
        g.Build("SMALL_COTTON_TREE", barren.x, barren.y);
        var tree = D.BuildingsDict["COTTON_TREE"].Cast<ResourceBuilding>()
            .First(t => D.Territories[t.Coordinate.x, t.Coordinate.y] == 0 && t.Tier == 3);
        tree.ChangeTier(-1); // cut by one tier, as a collector or the player's harvest does

        for (int i = 0; i < 30 && (Game.At(fertile.x, fertile.y).Data.Id != "COTTON_TREE" || Game.At(barren.x, barren.y).Data.Id != "COTTON_TREE" || tree.Tier < 3); i++)
            g.Run("seconds 2");

        Assert.Equal("COTTON_TREE", Game.At(fertile.x, fertile.y).Data.Id);
        Assert.Equal("COTTON_TREE", Game.At(barren.x, barren.y).Data.Id);
        Assert.Equal(3, tree.Tier);
    }

    const string CraftWindow = "UI/Craft/Panel/Crafting";

    // A crafting building takes in what its receipt asks for (here apples from a stock, by a manipulator) and
    // makes the receipt's output after its time: two apples make one juice, which a manipulator takes out. In the building's window the player
    // switches the receipt off: the building makes nothing until it is switched on again.
    [Fact]
    public void CraftingBuildingMakesItsReceipt()
    {
        var g = new Game();
        var a = Area(9, 2);
        var stock = g.Build("STOCK", a.x + 1, a.y + 1);
        for (int i = 0; i < 6; i++) stock.AddItem(new ItemData("APPLE", 0), new Vector3Int(a.x + 1, a.y, 0));
        g.Build("MANIPULATOR", a.x + 2, a.y);
        var maker = g.Build("JUICE_MAKER", a.x + 3, a.y);
        g.Build("MANIPULATOR", a.x + 4, a.y);
        for (int x = a.x + 5; x <= a.x + 7; x++) g.Build("TRANSPORTER", x, a.y);
        g.Build("HEDGE", a.x + 8, a.y);

        g.Run($"cell {a.x + 3} {a.y}\npress 0\nrelease 0\nprint {CraftWindow}\nclick {CraftWindow}/CRAFT_JUICE/Enabled\nseconds 12");

        Assert.Contains("CRAFT_JUICE/Enabled: on", g.Output.ToString());
        Assert.Contains("CRAFT_JUICE/Receipt/Progress/Fill Area/CounterText: Crafting 0/", g.Output.ToString());
        Assert.Empty(ItemsOn(a.x + 5, a.x + 7, a.y));
        Assert.True(maker.PocketRef.Count("APPLE", 0) > 0);

        g.Run($"click {CraftWindow}/CRAFT_JUICE/Enabled\nseconds 16");

        var juice = ItemsOn(a.x + 5, a.x + 7, a.y).ToList();
        Assert.Equal(3, juice.Count);
        Assert.All(juice, i => Assert.Equal("JUICE", i.Id));
        Assert.Equal(0, maker.PocketRef.Count("APPLE", 0));
        Assert.Equal(0, UnityEngine.Headless.ExceptionCount);
    }

    // A small factory: cotton from a collector is made into yarn balls for a shop, cats come from a gate. The
    // shop fills its empty slots with what cats ask for, sells to the cats that can pay and the money rises by what
    // it sold. In the shop window the player opens the price table and raises a price; above the item's highest
    // price the table refuses.
    [Fact]
    public void ShopSellsToCatsAndMoneyRises()
    {
        var g = new Game();
        var t = FindResource("COTTON_TREE", (x, y) => FreeBlock(x + 1, y, x + 8, y + 2));
        g.Build("COTTON_MAKER", t.x + 1, t.y);
        g.Build("TRANSPORTER", t.x + 2, t.y);
        g.Build("TRANSPORTER", t.x + 3, t.y);
        g.Build("YARN_BALL_MAKER", t.x + 4, t.y);
        g.Build("TRANSPORTER", t.x + 5, t.y);
        g.Build("TRANSPORTER", t.x + 6, t.y);
        var shop = (Shop)g.Build("SHOP", t.x + 8, t.y + 1);
        g.Build("CAT_ORIGIN", t.x + 5, t.y + 2);
        g.Build("TRANSPORTER", t.x + 6, t.y + 1);

        for (int i = 0; i < 30 && D.Money == 100; i++) g.Run("seconds 2");

        Assert.True(D.Money > 100);
        Assert.Equal(100 + (int)D.FactoryStats["INCOME"].Sum(), D.Money);
        Assert.Contains("YARN_BALL", shop.ShopItems);
        Assert.True(D.FactoryStats["ITEMS_SOLD"].Sum() > 0);

        g.Run($"cell {t.x + 8} {t.y + 1}\npress 0\nrelease 0\nclick UI/Shop/Main/PriceBtn");
        var cell = GameObject.Find("UI/Shop/PriceTable/PriceView/Viewport/Content/Item(Clone)").GetComponent<GridPriceButton>();
        string key = (string)F(cell, "key");
        string itemId = shop.ShopItems.First(it => it.Length > 0 && shop.CatHeaders.Any(c => key == c + "_" + it));
        var item = ActiveComponent.StaticData.Items.Find(it => it.Id == itemId);
        int price = shop.ShopPrices[key];
        g.Run("click UI/Shop/PriceTable/PriceView/Viewport/Content/Item(Clone)");
        Assert.Equal(Math.Min(price + 1, item.MaxCost), shop.ShopPrices[key]);
        for (int i = shop.ShopPrices[key]; i < item.MaxCost; i++) g.Run("click UI/Shop/PriceTable/PriceView/Viewport/Content/Item(Clone)");
        int fails = ActiveComponent.Sound.Played.Count(p => p == "FAIL_SOUND");
        g.Run("click UI/Shop/PriceTable/PriceView/Viewport/Content/Item(Clone)");
        Assert.Equal(item.MaxCost, shop.ShopPrices[key]);
        Assert.Equal(fails + 1, ActiveComponent.Sound.Played.Count(p => p == "FAIL_SOUND"));
    }

    // A side shop watches a line of cats at its input; a cat that wishes one more item the side shop has, and
    // can pay its price, is taken in, sold the item (its loyalty grows) and sent out of the other side. The player
    // stocks the side shop from the pocket: pick the yarn balls up in the pocket window, drop them on a slot.
    [Fact]
    public void SideShopSellsAnExtraItemToALeavingCat()
    {
        var g = new Game();
        var a = Area(6, 8);
        int sx = a.x + 3, sy = a.y + 3;
        g.Build("CAT_ORIGIN", sx - 2, sy + 4);
        for (int y = sy + 3; y >= sy - 2; y--) g.Build("TRANSPORTER", sx - 1, y, 1);
        g.Build("CAT_EXIT", sx - 1, sy - 3);
        var side = (Shop)g.Build("SIDE_SHOP", sx, sy);
        g.Build("TRANSPORTER", sx + 1, sy);
        g.Build("CAT_EXIT", sx + 2, sy);
        D.PlayerPocket.AddItems("YARN_BALL", 0, 6); // yarn the player made before (hand crafting is not this job)

        g.Run($"cell {sx} {sy}\npress 0\nrelease 0\nclick UI/Pocket/Panel/Items/Viewport/Content/ItemPrototype\nclick UI/Shop/Main/Panel/Item");

        Assert.Equal("YARN_BALL", side.ShopItems[0]);
        Assert.Equal(6, side.ShopPocket.Count("YARN_BALL"));
        Assert.Equal(0, D.PlayerPocket.Count("YARN_BALL", 0));

        var served = new HashSet<CatData>();
        for (int i = 0; i < 40 && served.Count == 0; i++)
        {
            g.Run("seconds 1");
            if (ItemOn(sx + 1, sy) is CatData cat) served.Add(cat);
        }

        // The first cat served (another may have been served in the same second).
        var customer = served.First();
        Assert.Null(customer.UpsaleDesiredItems);
        Assert.True(customer.LoyaltyLevel >= 1);
        int sold = (int)D.FactoryStats["UPSALE_ITEMS_SOLD"].Sum();
        Assert.InRange(D.FactoryStats["UPSALE_TRADES_COMPLETED"].Sum(), 1f, sold);
        Assert.Equal(6 - sold, side.ShopPocket.Count("YARN_BALL"));
        Assert.Equal(100 + (int)D.FactoryStats["UPSALE_SINCOME"].Sum(), D.Money);
    }

    // Service buildings (a cat cafe, a cat salon) now and then take in a cat passing their input (more often
    // with more hype), serve it for the receipt's time and send it out of their exit; a cat served whose kind is
    // known to ask for the receipt's item leaves wanting it. Here the line of cats ends in a shop, built and run
    // first (as the research asks): a cat kind no shop or exit has seen yet breaks the service (it reads the kind's
    // known requests).
    [Fact]
    public void ServiceBuildingsServePassingCats()
    {
        var g = new Game();
        var a = Area(7, 10);
        int cx = a.x + 4, cy = a.y + 4;
        g.Build("CAT_ORIGIN", cx - 3, cy + 5);
        for (int y = cy + 4; y >= cy - 2; y--) g.Build("TRANSPORTER", cx - 2, y, 1);
        g.Build("SHOP", cx - 1, cy - 3);
        g.Run("seconds 6");
        var salon = g.Build("CAT_SALON", cx, cy + 3);
        var cafe = g.Build("CAT_CAFE", cx, cy);
        foreach (int y in new[] { cy + 2, cy - 1 })
        {
            g.Build("TRANSPORTER", cx + 1, y);
            g.Build("CAT_EXIT", cx + 2, y);
        }

        // What each cat on the line wished when it was first seen there.
        var wishes = new Dictionary<CatData, Dictionary<string, int>>();
        var served = new List<(CatData Cat, string Item)>();
        for (int i = 0; i < 600 && served.Count == 0; i++)
        {
            g.Run("seconds 0.1");
            for (int y = cy + 4; y >= cy - 2; y--)
                if (ItemOn(cx - 2, y) is CatData onLine && !wishes.ContainsKey(onLine))
                    wishes[onLine] = new Dictionary<string, int>(onLine.DesiredItems);
            if (ItemOn(cx + 1, cy + 2) is CatData styled) served.Add((styled, "YARN_BALL"));
            if (ItemOn(cx + 1, cy - 1) is CatData fed) served.Add((fed, "FISH"));
        }

        g.Run($"cell {cx} {cy}\npress 0\nrelease 0\nprint {CraftWindow}");

        Assert.Contains("Fill Area/CounterText: Trying it out ", g.Output.ToString());
        Assert.NotEmpty(served);
        foreach (var (guest, item) in served)
        {
            wishes[guest].TryGetValue(item, out int before);
            guest.DesiredItems.TryGetValue(item, out int after);
            bool asks = D.ObservedCatsAndRequestsByTier[guest.BaseCat.BaseCatType].Any(p => p.Second == item);
            if (asks || before > 0)
                Assert.InRange(after, before + 1, before + 3);
            else
                Assert.Equal(before, after);
        }
        Assert.Equal(4, cafe.Data.WorkTime);
        Assert.Equal(4, salon.Data.WorkTime);
        Assert.Equal(0, UnityEngine.Headless.ExceptionCount);
    }

    static Building TeleportRig(Game g, string item, int count)
    {
        var a = Area(5, 2);
        var stock = g.Build("STOCK", a.x + 1, a.y + 1);
        for (int i = 0; i < count; i++) stock.AddItem(new ItemData(item, 0), new Vector3Int(a.x + 1, a.y, 0));
        g.Build("MANIPULATOR", a.x + 2, a.y);
        g.Build("TRANSPORTER", a.x + 3, a.y);
        g.Build("INV_TELEPORT", a.x + 4, a.y);
        return Game.At(a.x + 3, a.y);
    }

    // A stock keeps what conveyors bring it; Ctrl+click moves all of it into the player's pocket. An inventory
    // teleport puts every item it receives straight into the pocket, unless the pocket already holds 500 of it.
    [Fact]
    public void StockAndTeleportKeepItemsForThePlayer()
    {
        var g = new Game();
        var t = FindResource("COTTON_TREE", (x, y) => FreeBlock(x + 1, y, x + 5, y + 1));
        g.Build("COTTON_MAKER", t.x + 1, t.y);
        g.Build("TRANSPORTER", t.x + 2, t.y);
        g.Build("TRANSPORTER", t.x + 3, t.y);
        var stock = (Stock)g.Build("STOCK", t.x + 5, t.y + 1);
        TeleportRig(g, "METAL", 3);
        D.PlayerPocket.AddItems("APPLE", 0, 500);
        var waiting = TeleportRig(g, "APPLE", 2);

        g.Run("seconds 15");

        int stored = stock.TotalItemsCount;
        Assert.True(stored >= 2);
        Assert.All(stock.ResourcesList.Where(r => r != null), r => Assert.Equal("COTTON", r.First));
        Assert.Equal(3, D.PlayerPocket.Count("METAL", 0));
        Assert.Equal(500, D.PlayerPocket.Count("APPLE", 0));
        Assert.Equal("APPLE", waiting.PocketRef.PeekItem()?.Id);

        int before = D.PlayerPocket.Count("COTTON", 0);
        g.Run($"key LeftControl down\ncell {t.x + 5} {t.y + 1}\npress 0\nrelease 0\nkey LeftControl up");

        Assert.Equal(0, stock.TotalItemsCount);
        Assert.True(D.PlayerPocket.Count("COTTON", 0) - before >= stored);
    }

    const string DockWindow = "UI/DockWindow/Panel";

    // A dock loads what its conveyor brings (the first item fixes its load slot) for airships to take; in the
    // dock window the player names the dock and switches loading off, which empties the load slot: items then
    // wait on the conveyor. A cat dock loads cats the same way.
    [Fact]
    public void DocksLoadWhatConveyorsBring()
    {
        var g = new Game();
        var a = Area(7, 2);
        var stock = g.Build("STOCK", a.x + 1, a.y + 1);
        for (int i = 0; i < 8; i++) stock.AddItem(new ItemData("METAL", 0), new Vector3Int(a.x + 1, a.y, 0));
        g.Build("MANIPULATOR", a.x + 2, a.y);
        g.Build("TRANSPORTER", a.x + 3, a.y);
        g.Build("TRANSPORTER", a.x + 4, a.y);
        var dock = (Dock)g.Build("DOCK", a.x + 6, a.y + 1);
        var c = Area(5, 2);
        g.Build("CAT_ORIGIN", c.x + 1, c.y + 1);
        g.Build("TRANSPORTER", c.x + 2, c.y);
        var catDock = (CatDock)g.Build("CAT_DOCK", c.x + 4, c.y + 1);

        g.Run("seconds 6");

        Assert.Equal("METAL", dock.ItemSlotsInput[0]);
        int loaded = dock.InPocket.Count("METAL", 0);
        Assert.True(loaded >= 1);
        Assert.InRange(catDock.InCatPocket.TotalCount, 1, catDock.InCatPocket.Size);
        Assert.All(catDock.InCatPocket.Cats.Where(cat => cat != null), cat => Assert.Equal("CAT", cat.Id));

        g.Run($"cell {a.x + 6} {a.y + 1}\npress 0\nrelease 0\ntype {DockWindow}/DockNameBack/DockNameField North pier\n" +
              $"click {DockWindow}/GroupBackLoad/DisableLoad\nseconds 4");

        Assert.Equal("North pier", dock.DockName);
        Assert.True(dock.LoadDisabled);
        Assert.Equal("", dock.ItemSlotsInput[0]);
        Assert.True(dock.InPocket.IsEmpty());
        Assert.Equal("METAL", ItemOn(a.x + 4, a.y)?.Id);

        // An airship routed from the cat dock to a second one carries its cats there, and that dock sends them on.
        var e = Area(4, 2);
        var catDockB = (CatDock)g.Build("CAT_DOCK", e.x + 1, e.y + 1);
        g.Build("TRANSPORTER", e.x + 2, e.y);
        g.Build("HEDGE", e.x + 3, e.y);
        var airship = ActiveComponent.Controller.MapController.PlaceZeppelin(catDock.Coordinate, ActiveComponent.StaticData.Zeppelins[0]);
        airship.AddDock(catDock);
        airship.AddDock(catDockB);
        for (int i = 0; i < 60 && !(ItemOn(e.x + 2, e.y) is CatData); i++) g.Run("seconds 1");

        Assert.Equal("CAT", ItemOn(e.x + 2, e.y)?.Id);
    }

    // Turing trees planted by the player live by Conway's rules around them (a line of three turns into a
    // column of three and back), once the pause after the player's last touch is over. A Jupyter core is a
    // Jupyter core (its view shows its cluster and data indicators); a hedge stops a conveyor; each trade spot on the
    // map names its trading organisation.
    [Fact]
    public void TuringTreesLiveByConwaysRules()
    {
        var g = new Game();
        var c = FindCell((x, y) => FreeBlock(x - 2, y - 2, x + 2, y + 2) &&
            Enumerable.Range(-2, 5).All(dx => Enumerable.Range(-2, 5).All(dy => D.Bioms[0][x + dx, y + dy].Contains("GROUND"))));
        bool Tree(int dx, int dy) => Game.At(c.x + dx, c.y + dy) is TuringTree;
        bool Row() => Tree(-1, 0) && Tree(0, 0) && Tree(1, 0) && !Tree(0, -1) && !Tree(0, 1);
        bool Column() => Tree(0, -1) && Tree(0, 0) && Tree(0, 1) && !Tree(-1, 0) && !Tree(1, 0);
        for (int dx = -1; dx <= 1; dx++) g.Build("TURING_TREE", c.x + dx, c.y, 0, 0, true);
        Assert.True(D.HaveTuringTree);

        g.Run("seconds 6");
        Assert.True(Row());
        for (int i = 0; i < 20 && !Column(); i++) g.Run("seconds 1");
        Assert.True(Column());
        for (int i = 0; i < 8 && !Row(); i++) g.Run("seconds 1");
        Assert.True(Row());
        Assert.Equal(3, D.BuildingsDict["TURING_TREE"].Count);

        var a = Area(4, 2);
        var core = g.Build("JUPYTER_CORE", a.x + 1, a.y + 1, 0, 0, true);
        g.Build("TRANSPORTER", a.x + 2, a.y);
        g.Build("HEDGE", a.x + 3, a.y);
        ((Transporter)Game.At(a.x + 2, a.y)).AddItem(new ItemData("WOOD", 0), new Vector3Int(a.x + 2, a.y, 0));
        g.Run("seconds 2");
        var jupyter = Assert.IsType<JupyterCore>(core);
        Assert.Contains("YARN_BALL_PRICE", jupyter.Keys);
        var view = (JUPYTER_CORE_ViewController)ActiveComponent.Model.BuildingsViews["JUPYTER_CORE"].Single();
        Assert.Equal(Color.green, ((SpriteRenderer)F(view, "clusterIndicator")).color);
        Assert.Equal("WOOD", ItemOn(a.x + 2, a.y)?.Id);

        Assert.NotEmpty(D.BuildingsDict["TRADE_SPOT"]);
        foreach (var spot in D.BuildingsDict["TRADE_SPOT"])
        {
            var org = D.TradingPlaces[spot.Coordinate.x + "_" + spot.Coordinate.y];
            Assert.Equal("Trade spot: " + Localization.TextResources.GetString(org.Id + "_NAME_SHORT"), spot.GetTooltipName());
        }
        Assert.Equal(0, UnityEngine.Headless.ExceptionCount);
    }

    // The Jupyter core, placed with its brush from the tool bar, stays a Jupyter core when the game is saved from
    // the in-game menu and continued.
    [Fact]
    public void JupyterCoreIsStillOneAfterSaveAndContinue()
    {
        var g = new Game();
        var a = Area(2, 2);
        D.CraftedBuildings["JUPYTER_CORE"] = 1;
        ActiveComponent.Model.OnCraftedBuildingsUpdated.Invoke();
        g.Run("frames 1\nclick Tools/Panel/Panel/JUPYTER_CORE/Button\ncell " + (a.x + 1) + " " + (a.y + 1) + "\npress 0\nrelease 0");

        g.Run("frames 30\nkey Escape\nclick UI/Settings/Settings/Buttons/SaveButton\n" +
              "type UI/Settings/Settings/SaveGameContainer/EnterName/Panel/SaveNameInput cores\n" +
              "click UI/Settings/Settings/SaveGameContainer/EnterName/Panel/SaveBtn\nframes 10\n" +
              "click UI/Settings/Settings/Buttons/ExitButton\nframes 300\nclick MainMenu/MenuBtnsContainer/ContinueBtn\nframes 400\nseconds 1");

        var core = Assert.IsType<JupyterCore>(Game.At(a.x + 1, a.y + 1));
        Assert.Same(core, ((JUPYTER_CORE_ViewController)ActiveComponent.Model.BuildingsViews["JUPYTER_CORE"].Single()).Building);
        Assert.Equal(0, UnityEngine.Headless.ExceptionCount);
    }
}
