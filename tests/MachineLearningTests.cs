using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

// The machine-learning jobs, played on the price-model tutorial map: CAT_ORIGIN (8..9, 15..16) sends cats east from
// (10, 15), SHOP_T2 stands on (15..16, 15..16), DATA_STORAGE on (22..23, 12..13), LR_PRICE on (22..23, 18..19). The
// tests place more storages and models beside the cable at (22..23, 14..15), (22..23, 16..17), (18..19, 16..17), (18..19, 13..14).
public class MachineLearningTests
{
    /// <summary>
    /// Opens the tutorial list from the main menu and starts the tutorial whose prototype clone
    /// sits at index 1.
    /// </summary>
    const string Tutorial = "frames 5\nclick MainMenu/MenuBtnsContainer/TutorialBtn\n" +
                            "click MainMenu/WindowsContainer/TutorialsWindow/Panel/Viewport/Content/TutorialPrototype(Clone)[1]\nframes 2\n";

    // A conveyor from the cat gate to the shop, and an optic cable from the shop's east side up to the storage and down to the model.
    const string Conveyor = "click Tools/Panel/Panel/TRANSPORTER/Button\ncell 10 15\npress 0\ncell 11 15\ncell 12 15\ncell 13 15\ncell 14 15\nrelease 0\nkey Escape\n";
    /// <summary>
    /// Two strokes. The first runs from the shop's east side along row 15 and up column 21 to the
    /// storage. The second starts at (21, 16), beside that stroke, and runs down to the model.
    /// Together they put shop, storage and model in one cluster.
    /// </summary>
    const string Cable = "click Tools/Panel/Panel/OPTIC_CABLE/Button\ncell 17 15\npress 0\ncell 18 15\ncell 19 15\ncell 20 15\ncell 21 15\ncell 21 14\ncell 21 13\nrelease 0\n" +
                         "cell 21 16\npress 0\ncell 21 17\ncell 21 18\nrelease 0\nkey Escape\n";

    static Data Data => ActiveComponent.Model.CurrentData;

    /// <summary>
    /// Enumerable.Single throws unless exactly one building of that id stands on the map, so a
    /// stray second shop or storage fails the test here.
    /// </summary>
    static T Single<T>(string id) where T : Building => (T)Data.BuildingsDict[id].Single();

    // The tutorial map with optic cable in stock, where the factory makes only what the pocket holds (yarn and fish), so
    // that the cats want what the shop can have; the clock is sped up (Unity's capture frame rate) to keep training short.
    static Play StartTutorial()
    {
        var play = new Play();
        play.Do(Tutorial);
        // Steps one frame at a time until the tutorial's data exists and its allowed items are
        // filled in. The filter below needs that list.
        while (ActiveComponent.Model.CurrentData == null || !ActiveComponent.Model.IsTutorial || Data.AllowedItemsInScenario.Count == 0)
            play.Do("frames 1");
        Data.AllowedItemsInScenario.RemoveAll(i => i != "YARN_BALL" && i != "FISH");
        play.Do("frames 400");
        Data.CraftedBuildings["OPTIC_CABLE"] = 10;
        // Raises the event after writing the count, so that whatever listens for crafted buildings
        // sees the ten cables before the Cable script clicks their button.
        ActiveComponent.Model.OnCraftedBuildingsUpdated.Invoke();
        // A static Unity setting that outlives the test: each frame now advances game time by
        // exactly 0.1 s. Every test resets it to 0 in its finally block.
        Time.captureDeltaTime = 0.1f;
        play.Do("frames 1");
        return play;
    }

    // Plays a tick or so and keeps the shop stocked with what it offers (as the factory behind it would).
    static void Tick(Play play, Shop shop)
    {
        // At 0.1 s per frame, 25 frames are 2.5 s of game time.
        play.Do("frames 25");
        foreach (string item in shop.ShopItems)
            if (item.Length > 0 && shop.ShopPocket.Count(item) < 5) shop.ShopPocket.AddItems(item, 0, 10);
    }

    static MLModel Place(string id, int x, int y)
    {
        // The cast throws if the id builds something that is not an MLModel.
        return (MLModel)ActiveComponent.Controller.MapController.Build(new Vector3Int(x, y, 0), 0, Logic.GetCraftableObject(id), true);
    }

    // A past deal as a shop writes it (Shop.SurveyData): the cat's kind one-hot, its features, the items it wanted, and as
    // TARGET the money it was willing to pay; an upsale deal also carries the cat's chance to take an extra item (its own,
    // or the one given).
    static MLData Record(CatData cat, bool upsale = false, float chance = -1f)
    {
        var data = new MLData("RECEIPT");
        foreach (BaseCatData type in ActiveComponent.StaticData.BaseCatTypes)
            data.RawData.Add(type.Id, new Pair<string, string>("INT", type.Id == cat.BaseCat.BaseCatType ? "1" : "0"));
        data.RawData.Add("HEAD_FEATURE", new Pair<string, string>("STRING", cat.BaseCat.HeadFeature.Id));
        data.RawData.Add("MAIN_FEATURE", new Pair<string, string>("STRING", cat.BaseCat.MainFeature.Id));
        data.RawData.Add("EXTRA_FEATURE", new Pair<string, string>("STRING", cat.BaseCat.ExtraFeature.Id));
        data.RawData.Add("LOYALTY", new Pair<string, string>("STRING", cat.LoyaltyLevel.ToString()));
        foreach (KeyValuePair<string, int> item in cat.DesiredItems)
        {
            // One count per wanted item, and the item's id among the features.
            data.RawData.Add(item.Key + "_COUNT", new Pair<string, string>("INT", item.Value.ToString()));
            data.Features.Add(item.Key);
        }
        data.Features.Add(cat.BaseCat.BaseCatType);
        // TARGET, REAL_TARGET and RESULT all hold the cat's money, as for a deal closed at the
        // full price the cat would pay.
        data.RawData["TARGET"] = new Pair<string, string>("INT", cat.Money.ToString());
        data.RawData["REAL_TARGET"] = new Pair<string, string>("INT", cat.Money.ToString());
        data.RawData["RESULT"] = new Pair<string, string>("INT", cat.Money.ToString());
        foreach (KeyValuePair<string, Pair<string, string>> p in data.RawData)
            if (p.Value.First == "INT") data.DataFeatures[p.Key] = float.Parse(p.Value.Second);
        if (upsale)
        {
            data.UpsaleTransaction = true;
            // A negative chance (the default -1) means the cat's own chance is used.
            data.UpsaleCheckChance = chance >= 0f ? chance : cat.BaseCat.UpsaleCheckChance;
        }
        return data;
    }

    static CatData Cat(string type)
    {
        return Logic.GetCat(false, type);
    }

    // Gives the model two batches of one cat's deals; returns the input its last batch holds for them.
    static float[] TrainedInput(MLModel model, CatData cat, bool upsale = false)
    {
        // With a batchSize of 100, that is 200 deals of this one cat.
        for (int i = 0; i < 2 * model.batchSize; i++)
            model.AddData(Record(cat, upsale));
        // Row 0 of x, across its second dimension: one input vector.
        return Enumerable.Range(0, model.x.GetLength(1)).Select(j => model.x[0, j]).ToArray();
    }

    static void FillStorage(DataStorage storage, int count, bool upsale = false)
    {
        for (int i = 0; i < count; i++)
            storage.AddRawData(Record(Cat("CAT"), upsale));
    }

    [Fact]
    public void ShopsLogEachSaleIntoTheDataStorageOfTheirCableCluster()
    {
        try
        {
            var play = StartTutorial();
            var shop = Single<Shop>("SHOP_T2");
            var storage = Single<DataStorage>("DATA_STORAGE");
            var model = Single<MLModel>("LR_PRICE");
            // Read before the conveyor and cable are laid, to prove the cable is what joins the
            // storage to the shop.
            bool apartBefore = storage.ClusterId != shop.ClusterId;

            play.Do(Conveyor + Cable + "frames 2");

            Assert.True(apartBefore);
            Assert.Equal(shop.ClusterId, storage.ClusterId);
            Assert.Equal(shop.ClusterId, model.ClusterId);
            // Up to 60 ticks, 150 s of game time, for the first two sales.
            for (int i = 0; i < 60 && storage.RawDatas.Count < 2; i++)
                Tick(play, shop);

            Assert.True(storage.RawDatas.Count >= 2, "records " + storage.RawDatas.Count);
            MLData record = storage.RawDatas[0];
            // Exactly one base type may carry the 1 of the one-hot.
            Assert.Equal(1, ActiveComponent.StaticData.BaseCatTypes.Count(t => record.DataFeatures[t.Id] == 1f));
            Assert.True(record.DataFeatures["TARGET"] > 0);
            Assert.Equal(record.DataFeatures["TARGET"], record.DataFeatures["RESULT"]);
            Assert.Contains(record.RawData.Keys, k => k.EndsWith("_COUNT"));
            // Each record stored also reached the model, so the two counts match.
            Assert.Equal(storage.RawDatas.Count, model.totalData);
        }
        finally
        {
            Time.captureDeltaTime = 0f;
        }
    }

    [Fact]
    public void APriceModelTrainsOnTheClusterDataAndTheSmartShopSellsAtItsPrediction()
    {
        try
        {
            var play = StartTutorial();
            var shop = Single<Shop>("SHOP_T2");
            play.Do(Conveyor + Cable + "frames 2");
            // A storage keeps 50 records and a batch is 100: a second storage on the cable, both full of past deals.
            ActiveComponent.Controller.MapController.Build(new Vector3Int(23, 17, 0), 0, Logic.GetCraftableObject("DATA_STORAGE"), true);
            // Both storages, the tutorial's and the one at (22..23, 16..17): 2 × 50 = 100, one
            // full batch.
            foreach (DataStorage s in Data.BuildingsDict["DATA_STORAGE"])
                FillStorage(s, 50);
            // Placed after the storages are full, so the model finds its whole first batch at
            // once.
            var model = Place("LR_PRICE", 23, 15);
            // Read right after placing: the shop takes the model as soon as it is built.
            string connectedOnPlacing = shop.ConnectedML;

            // The model takes the 100 records as its first batch and trains; each new deal lets it train another epoch,
            // and from its second epoch on the shop asks it for the price of each deal.
            int paid = 0;
            for (int i = 0; i < 200 && paid == 0; i++)
            {
                int money = Data.FullMoney;
                Tick(play, shop);
                // A tick counts only once the model is past its first epoch and the ML takings
                // differ from the table-price takings, that is, for a sale made at a predicted
                // price.
                if (Data.FullMoney > money && model.epoch > 1 && shop.SumMLMoney != shop.SumNormalMoney)
                    paid = Data.FullMoney - money;
            }

            Assert.Equal(model.ModelId, connectedOnPlacing);
            Assert.False(shop.NormalPricingMode);
            Assert.True(model.totalData > 100);
            Assert.True(paid > 0, "no sale at a predicted price");
            // Equal to the cumulative ML sum, so the loop stopped at the first predicted sale.
            Assert.Equal(shop.SumMLMoney, paid);
            Assert.Equal(shop.PredictedMoney, paid);
            // It predicts for a cat on the input it was trained on for that cat's deals.
            CatData cat = Cat("CAT");
            // TrainedInput feeds 200 more deals into the model, so it runs only after the money
            // checks above.
            Assert.Equal(TrainedInput(model, cat), ((LinearRegressionPrice)model).CraftPredictObject(cat));

            // Hovered and clicked, the model opens its window.
            string window = play.Do("cell 23 15\nframes 2\npress 0\nrelease 0\nprint UI/PricePrediction/Panel/Header");
            Assert.Contains("Linear price model", window);
            // A neural model has no heat map of its own; its window opens all the same.
            Place("NN_PRICE", 19, 14);
            // Escape closes the first window before the neural model is clicked.
            window = play.Do("key Escape\ncell 19 14\nframes 2\npress 0\nrelease 0\nprint UI/PricePrediction/Panel/Header");
            Assert.Contains("Neural price model", window);
            // No exception was reported by the headless runtime during the whole test.
            Assert.Equal(0, UnityEngine.Headless.ExceptionCount);
        }
        finally
        {
            Time.captureDeltaTime = 0f;
        }
    }

    [Fact]
    public void AModelWithoutAFullBatchPredictsNothingAndTheShopKeepsItsTablePrice()
    {
        try
        {
            var play = StartTutorial();
            var shop = Single<Shop>("SHOP_T2");
            var model = Single<MLModel>("LR_PRICE");
            play.Do(Conveyor + Cable + "frames 2");

            // The player picks the tutorial's model (its storage was empty when it was placed) in the shop's window.
            string list = play.Do("cell 16 16\npress 0\nrelease 0\nclick UI/Shop/Main/OpenModels\nprint UI/Shop/Main/ML/Panel/Viewport/Content");
            play.Do("click UI/Shop/Main/ML/Panel/Viewport/Content/Item(Clone)[0]/Apply\nkey Escape");
            int paid = 0;
            for (int i = 0; i < 120 && paid == 0; i++)
            {
                int money = Data.FullMoney;
                Tick(play, shop);
                // Only the money of the last tick counts; the loop ends at the first tick that
                // earned anything.
                paid = Data.FullMoney - money;
            }

            Assert.Contains("Collecting the first batch of data 0 / 100", list);
            Assert.Equal(model.ModelId, shop.ConnectedML);
            Assert.False(shop.NormalPricingMode);
            // It keeps collecting the deals, predicts nothing, and the shop sells at its table price.
            Assert.True(paid > 0, "no sale");
            Assert.Equal(shop.SumNormalMoney, paid);
            // Below 100 deals there is no full batch: no epoch, and GetPrediction returns -1.
            Assert.InRange(model.totalData, 1, 99);
            Assert.Equal(0, model.epoch);
            Assert.Equal(-1f, model.GetPrediction(Cat("CAT")));
        }
        finally
        {
            Time.captureDeltaTime = 0f;
        }
    }

    [Fact]
    public void ABiggerModelTakesItsBatchFromEveryStorageOfTheClusterAndTrainsAnEpochPerNewDeal()
    {
        try
        {
            var play = StartTutorial();
            // No conveyor, so no cat reaches a shop; the model gets only the storages' records and
            // the deals added below.
            play.Do(Cable + "frames 2");
            // PR_PRICE needs 200 records: four storages of 50 on the cable.
            foreach (var cell in new[] { new Vector3Int(23, 17, 0), new Vector3Int(19, 17, 0), new Vector3Int(19, 14, 0) })
                ActiveComponent.Controller.MapController.Build(cell, 0, Logic.GetCraftableObject("DATA_STORAGE"), true);
            // The tutorial's storage and the three new ones: 4 × 50 = 200 records, PR_PRICE's
            // batch.
            foreach (DataStorage s in Data.BuildingsDict["DATA_STORAGE"])
                FillStorage(s, 50);
            var model = Place("PR_PRICE", 23, 15);

            // 250 frames, 25 s of game time, for the first batch and its epoch.
            play.Do("frames 250");
            int firstEpochs = model.epoch;
            int collected = model.totalData;
            // 400 more frames without new deals must bring no new epoch.
            play.Do("frames 400");
            int epochsWithoutNewData = model.epoch - firstEpochs;
            // Three deals, as a shop of the cluster reports them, each followed by an epoch.
            for (int deal = 0; deal < 3; deal++)
            {
                int epoch = model.epoch;
                model.AddData(Record(Cat("CAT")));
                // Waits up to 40 × 25 frames, 100 s, for the epoch that follows each deal.
                for (int i = 0; i < 40 && model.epoch == epoch; i++)
                    play.Do("frames 25");
            }

            Assert.Equal(4, Data.BuildingsDict["DATA_STORAGE"].Count(s => s.ClusterId == model.ClusterId));
            Assert.Equal(200, collected);
            Assert.Equal(1, firstEpochs);
            Assert.Equal(0, epochsWithoutNewData);
            // The first epoch plus one for each of the three deals.
            Assert.Equal(4, model.epoch);
            // The error of the first epoch against the mean of the three after it.
            List<double> errors = model.log.Skip(model.log.Count - 4).ToList();
            Assert.True(errors.Skip(1).Average() < errors[0], string.Join(", ", errors));
            Assert.True(model.GetPrediction(Cat("CAT")) >= 0f);
        }
        finally
        {
            Time.captureDeltaTime = 0f;
        }
    }

    [Fact]
    public void ASideShopOnTheCableJoinsTheClusterAndItsUpsaleModelPredictsTheChanceOfAnUpsale()
    {
        try
        {
            var play = StartTutorial();
            play.Do(Cable + "frames 2");
            var map = ActiveComponent.Controller.MapController;
            var onCable = (Shop)map.Build(new Vector3Int(20, 16, 0), 0, Logic.GetCraftableObject("SIDE_SHOP"), true);
            // (12, 19) is far from the cable, so this shop stays in a cluster of its own.
            var offCable = (Shop)map.Build(new Vector3Int(12, 19, 0), 0, Logic.GetCraftableObject("SIDE_SHOP"), true);
            map.Build(new Vector3Int(23, 17, 0), 0, Logic.GetCraftableObject("DATA_STORAGE"), true);
            foreach (DataStorage s in Data.BuildingsDict["DATA_STORAGE"])
                FillStorage(s, 50, true);
            var model = Place("LOGREG", 23, 15);

            play.Do("frames 400");

            Assert.Equal(model.ClusterId, onCable.ClusterId);
            Assert.Equal(model.ModelId, onCable.ConnectedML);
            Assert.NotEqual(model.ClusterId, offCable.ClusterId);
            // A shop without a model shows an empty id.
            Assert.Equal("", offCable.ConnectedML);
            // Exactly one batch: with no conveyor, no sale adds a deal.
            Assert.Equal(100, model.totalData);
            Assert.True(model.epoch >= 1);
            float chance = model.GetPrediction(Cat("CAT"));
            Assert.InRange(chance, 0f, 1f);
            CatData cat = Cat("CAT");
            // LOGREG builds a LinearRegressionPrice, so the cast holds, and it predicts on its
            // trained input just as the price model does.
            Assert.Equal(TrainedInput(model, cat, true), ((LinearRegressionPrice)model).CraftPredictObject(cat));

            // Clicked, the upsale model opens its window.
            string window = play.Do("cell 23 15\npress 0\nrelease 0\nprint UI/PricePrediction/Panel/Training/DataStat");
            Assert.Contains("Data " + model.totalData, window);
            Assert.Equal(0, UnityEngine.Headless.ExceptionCount);
        }
        finally
        {
            Time.captureDeltaTime = 0f;
        }
    }

    // A side shop at (14, 16) faces the conveyor's last cell (14, 15), sends the cats it serves south to a cat exit, and
    // touches the smart shop, so it is in the cable's cluster with an upsale model. A cat that turns the extra item down
    // by itself is let go, unless the model's chance for it (raised a little by hype) reaches one half: then the shop
    // presses it, and a pressed cat that still says no (it says yes only with its own chance times the hype) loses a
    // loyalty level, and the model gets the failed deal for its next epoch. The model learns the chance from the past
    // deals in the storages: here eager cats (1) or cats that never take anything (0).
    [Theory]
    [InlineData(1f, true)]
    [InlineData(0f, false)]
    public void TheSideShopPressesTheExtraItemOnlyWhenItsUpsaleModelPredictsAGoodChance(float pastChance, bool presses)
    {
        try
        {
            var play = StartTutorial();
            play.Do(Conveyor + Cable + "frames 2");
            var map = ActiveComponent.Controller.MapController;
            // Rotation 3 turns the side shop so that it faces the conveyor's last cell.
            var side = (Shop)map.Build(new Vector3Int(14, 16, 0), 3, Logic.GetCraftableObject("SIDE_SHOP"), true);
            // The transporter leads south from the side shop to the cat exit at (14, 18).
            map.Build(new Vector3Int(14, 17, 0), 3, Logic.GetCraftableObject("TRANSPORTER"), true);
            map.Build(new Vector3Int(14, 18, 0), 0, Logic.GetCraftableObject("CAT_EXIT"), true);
            map.Build(new Vector3Int(23, 17, 0), 0, Logic.GetCraftableObject("DATA_STORAGE"), true);
            foreach (DataStorage s in Data.BuildingsDict["DATA_STORAGE"])
                for (int i = 0; i < 50; i++)
                    s.AddRawData(Record(Cat("CAT"), true, pastChance));
            var model = Place("LOGREG", 23, 15);
            var shop = Single<Shop>("SHOP_T2");
            // The player puts the pocket's first item (fish) on the side shop's shelf.
            play.Do("cell 14 16\npress 0\nrelease 0\nclick UI/Pocket/Panel/Items/Viewport/Content/ItemPrototype\nclick UI/Shop/Main/Panel/Item\nkey Escape");
            string item = side.ShopItems[0];

            // Every cat coming to the side shop (its loyalty and upsale checks then), and those wanting the shelf's item
            // that came once the model was trained; the shop weighs a cat by spending one of its checks. The last cats
            // are given the time to be served.
            var came = new Dictionary<CatData, (int Loyalty, int Checks)>();
            var afterTraining = new List<CatData>();
            void Step(bool watch)
            {
                // Read before the frames: a cat counts as coming after training only if training
                // had begun before it arrived.
                bool trained = model.TrainingStarted();
                play.Do("frames 5");
                foreach (Shop s in new[] { shop, side })
                    foreach (string stocked in s.ShopItems)
                        if (stocked.Length > 0 && s.ShopPocket.Count(stocked) < 5) s.ShopPocket.AddItems(stocked, 0, 5);
                // A cat is recorded once, as it stands on the conveyor's last cell, with the
                // loyalty and checks it arrives with.
                if ((Map.MapLayers[0].Buildings[14, 15] as Transporter)?.TPocket.Item is CatData cat && !came.ContainsKey(cat))
                {
                    came[cat] = (cat.LoyaltyLevel, cat.BaseCat.MaxUpsalesChecks);
                    if (watch && trained && cat.UpsaleDesiredItems != null && cat.UpsaleDesiredItems.ContainsKey(item))
                        afterTraining.Add(cat);
                }
            }
            // Until six cats watched after training have spent a check, within 800 steps of 5
            // frames (400 s of game time).
            for (int i = 0; i < 800 && afterTraining.Count(c => c.BaseCat.MaxUpsalesChecks < came[c].Checks) < 6; i++)
                Step(true);
            // 20 unwatched steps, 10 s, let the last cats finish at the shop.
            for (int i = 0; i < 20; i++)
                Step(false);

            List<CatData> weighed = afterTraining.Where(c => c.BaseCat.MaxUpsalesChecks < came[c].Checks).ToList();
            List<CatData> pressedAndOffended = weighed.Where(c => c.LoyaltyLevel < came[c].Loyalty).ToList();
            List<CatData> letGo = weighed.Where(c => c.UpsaleDesiredItems != null && c.LoyaltyLevel == came[c].Loyalty).ToList();
            int offended = came.Count(c => c.Key.LoyaltyLevel < c.Value.Loyalty);
            // A failed upsale reaches the model with TARGET "0".
            int failures = model.CurrentBatch.Count(d => d.RawData["TARGET"].Second == "0");
            int upsales = (int)Data.FactoryStats["UPSALE_TRADES_COMPLETED"].Sum();

            Assert.Equal(model.ModelId, side.ConnectedML);
            Assert.True(weighed.Count >= 6, "cats weighed after training " + weighed.Count);
            if (presses)
            {
                Assert.NotEmpty(pressedAndOffended);
                Assert.All(pressedAndOffended, c => Assert.True(c.UpsaleDesiredItems.ContainsKey(item)));
                // Each offended cat gives at least one failed deal, so there are at least as many
                // failures as offended cats.
                Assert.InRange(failures, offended, int.MaxValue);
            }
            else
            {
                Assert.Equal(0, offended);
                Assert.Equal(0, failures);
                Assert.NotEmpty(letGo);
            }
            // The model's deals: its first batch, then a success for each extra item sold and a failure for each cat offended.
            Assert.Equal(100 + upsales + failures, model.totalData);
        }
        finally
        {
            Time.captureDeltaTime = 0f;
        }
    }
}
