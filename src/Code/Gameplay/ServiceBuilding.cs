/*
 * Runs a service station that takes a cat (CatData) from its single input cell, serves it with a
 * service receipt over several ticks, and then hands it to its first output cell. StartTick drives
 * the cycle. When idle it takes a cat, either from the pocket of a transporter on the input cell
 * or as a free item on the map, through TryGrabItem, which relies on the cached input building
 * from NextGrabUpdate. When busy it counts ticks, then may raise the cat's loyalty, add the
 * receipt's output to its DesiredItems and add money. TryUpdateNext caches the building on
 * outputs[0] for sending. ToJson reuses its cached string in prevSave until SetCurrentReciept or a
 * finished cycle clears PrevSaveValid.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// Класс, описывающий поведение и состояние сервисного здания.
/// В отличие от обычных зданий, сервисные могут обрабатывать
/// персонажей (CatData) как товары и предоставлять им услуги
/// через систему рецептов (ServiceReceipt).
/// </summary>
[JsonConverter(typeof(GlobalSettings.JsonManualConverter))]
public class ServiceBuilding : CraftBuilding
{
    /// <summary>Список доступных рецептов сервиса</summary>
    public List<ServiceReceipt> SReceipts;

    /// <summary>Текущий выбранный рецепт</summary>
    public ServiceReceipt CurrentSReceipt;

    /// <summary>Здание на входной клетке</summary>
    private Building grabBuilding;
    /// <summary>Флаг наличия здания на входной клетке</summary>
    private bool grabBuildingNotEmpty;

    /// <summary>Транспортер на входной клетке</summary>
    private Transporter nextGrabTransporter;

    /// <summary>Является ли здание на входе транспортером</summary>
    private bool grabIsTransporter;

    /// <summary>Текущий обрабатываемый кот</summary>
    public CatData CurrentCustomer;

    /// <summary>Обработанный кот, готовый к выдаче</summary>
    public CatData SendCat;

    /// <summary>Можно ли отражать это здание (для редактора карт)</summary>
    public override bool IsMirrorable
    {
        get { return true; }
    }

    /// <summary>
    /// Определяет, является ли это здание сервисным.
    /// </summary>
    /// <returns>Всегда true</returns>
    public override bool IsServiceBuilding
    {
        get
        {
            return true;
        }
    }

    /// <summary>
    /// Применяет конфигурацию из другого здания. Для сервисного здания ничего не делает.
    /// </summary>
    /// <param name="b">Здание-источник конфигурации</param>
    public override void PasteConfig(Building b)
    {
    }

    /// <summary>
    /// Сериализует состояние сервисного здания в JSON.
    /// </summary>
    /// <param name="serializer">JSON сериализатор</param>
    /// <returns>Строка JSON</returns>
    public override string ToJson(JsonSerializer serializer)
    {
        // The cached string is returned unchanged while PrevSaveValid holds, so fields that change
        // without clearing the flag are not re-read here.
        if (PrevSaveValid)
            return prevSave;

        ServiceBuilding building = this;
        var stringWriter = new System.IO.StringWriter();
        var writer = new JsonTextWriter(stringWriter);
        writer.WriteStartObject();
        writer.WritePropertyName("$type");
        // The type tag is written by hand as the first property, naming this class and Unity's
        // default script assembly.
        writer.WriteValue("ServiceBuilding, Assembly-CSharp");

        if (building.Blueprint)
        {
            writer.WritePropertyName("Blueprint");
            writer.WriteValue(true);
        }

        writer.WritePropertyName("CurrentSReceipt");
        // The current receipt is always written, as JSON null when none is selected, while the
        // customer is written only when present.
        serializer.Serialize(writer, building.CurrentSReceipt);

        if (CurrentCustomer != null)
        {
            writer.WritePropertyName("CurrentCustomer");
            serializer.Serialize(writer, building.CurrentCustomer);
        }

        writer.WritePropertyName("BData");
        // GetPlacedJson already returns JSON text, so it is inserted raw instead of being
        // serialized a second time.
        writer.WriteRawValue(building.BData.GetPlacedJson(serializer));

        writer.WritePropertyName("Coordinate");
        serializer.Serialize(writer, building.Coordinate);

        // Optional values are omitted at their defaults. Angle, Time and BonusQuantity are written
        // only above zero, the flags only when true, and BonusWorkTime whenever it is non-zero, so
        // negative values are kept too.
        if (building.Angle > 0)
        {
            writer.WritePropertyName("Angle");
            writer.WriteValue(building.Angle);
        }

        if (building.Locked)
        {
            writer.WritePropertyName("Locked");
            writer.WriteValue(true);
        }

        if (building.LockedInEditor)
        {
            writer.WritePropertyName("LockedInEditor");
            writer.WriteValue(true);
        }

        writer.WritePropertyName("tiles");
        writer.WriteStartArray();
        // Each coordinate list is copied before it is enumerated and written as an array; tiles,
        // outputs and inputs follow in that order.
        using (List<Vector3Int>.Enumerator enumerator = new List<Vector3Int>(building.tiles).GetEnumerator())
        {
            while (enumerator.MoveNext())
            {
                Vector3Int value = enumerator.Current;
                serializer.Serialize(writer, value);
            }
        }
        writer.WriteEndArray();
        writer.WritePropertyName("outputs");
        writer.WriteStartArray();
        using (List<Vector3Int>.Enumerator enumerator2 = new List<Vector3Int>(building.outputs).GetEnumerator())
        {
            while (enumerator2.MoveNext())
            {
                Vector3Int value2 = enumerator2.Current;
                serializer.Serialize(writer, value2);
            }
        }
        writer.WriteEndArray();
        writer.WritePropertyName("inputs");
        writer.WriteStartArray();
        using (List<Vector3Int>.Enumerator enumerator3 = new List<Vector3Int>(building.inputs).GetEnumerator())
        {
            while (enumerator3.MoveNext())
            {
                Vector3Int value3 = enumerator3.Current;
                serializer.Serialize(writer, value3);
            }
        }
        writer.WriteEndArray();
        if (building.Time > 0)
        {
            writer.WritePropertyName("Time");
            writer.WriteValue(building.Time);
        }

        if (building.BonusWorkTime != 0)
        {
            writer.WritePropertyName("BonusWorkTime");
            writer.WriteValue(building.BonusWorkTime);
        }

        if (building.BonusQuantity > 0)
        {
            writer.WritePropertyName("BonusQuantity");
            writer.WriteValue(building.BonusQuantity);
        }

        // The receipt list is left out when it is null or empty, while WorkTime below is always
        // written.
        if (building.SReceipts != null && building.SReceipts.Count > 0)
        {
            writer.WritePropertyName("SReceipts");
            serializer.Serialize(writer, building.SReceipts);
        }
        if (building.CraftInProgress)
        {
            writer.WritePropertyName("CraftInProgress");
            writer.WriteValue(true);
        }
        writer.WritePropertyName("WorkTime");
        writer.WriteValue(building.WorkTime);
        writer.WriteEndObject();

        prevSave = stringWriter.ToString();
        PrevSaveValid = true;
        return prevSave;

    }

    /// <summary>
    /// Инициализирует сервисное здание данными из шаблона.
    /// Создает копии рецептов и настраивает их состояние.
    /// </summary>
    /// <param name="data">Шаблон данных здания</param>
    public override void Init(BuildingData data)
    {
        // Template data is reloaded only when none is held yet or the controller forces a refresh;
        // otherwise existing data and receipts are kept.
        if (BData == null || ActiveComponent.Controller.ForceUpdateDataInBuildings)
        {
            BData = Logic.Clone(data);
            if (SReceipts == null)
                SReceipts = new List<ServiceReceipt>();

            // For each receipt id listed for the current BuildingState, a clone of the static
            // template is added unless a receipt with that id is already present, for example one
            // restored from a save.
            foreach (string i in BData.WorkLogics[BuildingState])
            {
                ServiceReceipt r = SReceipts.Find(j => i == j.Id);
                if (r == null)
                {
                    r = ActiveComponent.StaticData.ServiceReceipts.Find(j => j.Id == i);
                    SReceipts.Add(Logic.Clone(r));
                }
            }

            // Every receipt is then replaced by a fresh clone of its static template, keeping only
            // its Paused flag. A saved receipt with Paused = true returns with template values but
            // still paused.
            for (int i = 0; i < SReceipts.Count; i++)
            {
                ServiceReceipt buffer = ActiveComponent.StaticData.ServiceReceipts.Find(j => j.Id == SReceipts[i].Id);
                bool paused = SReceipts[i].Paused;
                SReceipts[i] = Logic.Clone(buffer);
                SReceipts[i].Paused = paused;
            }
        }

        // This step sits outside the reload branch, so the first receipt is also selected when
        // data was kept but no current receipt is set.
        if (CurrentSReceipt == null && SReceipts != null && SReceipts.Count > 0)
            SetCurrentReciept(SReceipts[0]);
    }

    /// <summary>
    /// Обновляет ссылку на здание на выходной клетке, если она устарела.
    /// </summary>
    private void TryUpdateNext()
    {
        // The output building is re-read only after NextGrabBuldingUpdate clears nextUpdated;
        // otherwise the cached reference and nextNull are reused.
        if (!nextUpdated)
        {
            Vector3Int next_pos = outputs[0];
            next = Map.MapLayers[next_pos.z].Buildings[next_pos.x, next_pos.y];
            nextNull = next == null;
            nextUpdated = true;
        }
    }

    /// <summary>
    /// Обновляет данные о здании на входной клетке, из которого берутся коты.
    /// </summary>
    public void NextGrabUpdate()
    {
        NextGrabBuldingUpdate();
        nextGrab = grabBuilding;
        // A building without a PocketRef counts as empty input, so only pocket holders can be
        // checked as transporters below.
        grabNull = (nextGrab == null) || (nextGrab.PocketRef == null);
        nextGrabTransporter = null;
        grabIsTransporter = false;

        if (!grabNull)
        {
            nextGrabTransporter = nextGrab as Transporter;
            grabIsTransporter = nextGrabTransporter != null;
        }
        nextGrabUpdated = true;
    }

    /// <summary>
    /// Считывает здание на входной клетке и сбрасывает флаги обновления.
    /// </summary>
    public void NextGrabBuldingUpdate()
    {
        // Only inputs[0] is read. Both cache flags are cleared, so the output building is also
        // re-read on the next TryUpdateNext call.
        grabBuilding = Map.MapLayers[inputs[0].z].Buildings[inputs[0].x, inputs[0].y];
        grabBuildingNotEmpty = grabBuilding != null;
        nextGrabUpdated = false;
        nextUpdated = false;
    }

    /// <summary>
    /// Пытается найти предмет для захвата на указанной клетке.
    /// </summary>
    /// <param name="i">Клетка карты</param>
    /// <returns>Найденный предмет и расстояние до него либо null</returns>
    public Pair<ItemData, int> TryGrabItem(Vector3Int i)
    {
        ItemData itemData = null;
        // Cells off the map yield null before any cached input data is refreshed.
        if (!Logic.IsOnMap(i))
            return null;

        if (!nextGrabUpdated)
            NextGrabUpdate();

        // This branch checks the cached input building rather than cell i; StartTick passes
        // inputs[0], so the two match there. A transporter's item is offered only if it is a cat,
        // and since p is zero the reported distance is always 0.
        if (!grabNull && grabIsTransporter)
        {
            itemData = nextGrab.PocketRef.PeekItem();
            if (itemData != null && itemData.IsCatData())
            {
                Vector3Int p = Vector3Int.zero;
                return new Pair<ItemData, int>(itemData, Mathf.Abs(p.x) + Mathf.Abs(p.y));
            }
        }

        // A cell a manipulator already took from this tick gives nothing, which keeps two grabbers
        // from taking the same item; StartTick adds inputs[0] to this set after a successful take.
        if (ActiveComponent.Model.ManipulatorGrabbedFromPointThisTick.Contains(i))
            return null;
        // Any free item on the cell is returned with distance 0, cat or not; StartTick does the
        // filtering.
        itemData = Map.MapLayers[i.z].Items[i.x, i.y];
        if (itemData != null)
        {
            return new Pair<ItemData, int>(itemData, 0);
        }

        return null;
    }

    /// <summary>
    /// Возвращает текущий рецепт.
    /// </summary>
    /// <returns>Текущий рецепт сервиса</returns>
    public override Receipt GetCurrentReciept()
    {
        return CurrentSReceipt;
    }

    /// <summary>
    /// Устанавливает текущий рецепт для обработки.
    /// Обновляет время работы и внутреннее состояние.
    /// </summary>
    /// <param name="r">Новый текущий рецепт</param>
    private void SetCurrentReciept(ServiceReceipt r)
    {
        CurrentSReceipt = r;
        // The duration is the receipt time plus the bonus. For example, Time 10 with BonusWorkTime
        // -2 gives 8 ticks.
        this.Data.WorkTime = CurrentSReceipt.Time + BonusWorkTime;
        WorkTime = this.Data.WorkTime;
        // Changing the receipt changes saved values, so the cached JSON is discarded.
        PrevSaveValid = false;
    }

    /// <summary>
    /// Сервисное здание не принимает предметы.
    /// </summary>
    /// <returns>Всегда false</returns>
    public override bool CanReceive(string itemId, Vector3Int from, Vector3Int to, int quality = 0, int count = 1)
    {
        // Cats never arrive by normal delivery; they enter only through the grab in StartTick.
        return false;
    }

    /// <summary>
    /// Обрабатывает такт: берет кота со входа, обслуживает его и передает на выход.
    /// </summary>
    public override void StartTick()
    {
        // Both per-tick flags start false and are set only when a send or a finished cycle happens
        // during this call.
        CanSend = false;
        FinishedWorkingThisTick = false;

        // A new customer is sought only when none is held, the timer is at zero and no cycle is
        // running.
        if (CurrentCustomer == null && Time == 0 && !CraftInProgress)
        {
            TryUpdateNext();
            Pair<ItemData, int> nextGrabItem = TryGrabItem(inputs[0]);
            if (nextGrabItem != null && nextGrabItem.First != null)
            {
                ItemData currentCustomer = nextGrabItem.First;
                if (!currentCustomer.IsCatData())
                {
                    return;
                }

                CatData customer = currentCustomer as CatData;
                // Legendary cats, cats with negative loyalty and cats that already visited this
                // building's id or coordinate are refused without being taken.
                if (customer.Legendary)
                {
                    return;
                }

                if (customer.LoyaltyLevel < 0)
                {
                    return;
                }

                if (customer.VisitedServiceBuildings.Contains(Data.Id))
                {
                    return;
                }

                if (customer.VisitedSerivceCoords.Contains(Coordinate))
                {
                    return;
                }

                // The cat is accepted with probability GetCurHype() / 3; for example, hype 1.5
                // gives a 0.5 chance. A refused cat gets this building's id recorded, so the
                // visited check above rejects it on later ticks.
                if (Logic.Random(0f, 1f) > Logic.GetCurHype() / 3f)
                {
                    customer.VisitedServiceBuildings.Add(Data.Id);
                    return;
                }

                CurrentCustomer = currentCustomer as CatData;
                // Service always starts with the first receipt, which also resets WorkTime and the
                // save cache.
                SetCurrentReciept(SReceipts[0]);
                // The cat is removed from whichever source it came from: the input transporter's
                // pocket or the map.
                if (nextGrabTransporter != null)
                {
                    nextGrabTransporter.Item = null;
                    nextGrabTransporter.RemovedWithManipulator = true;
                    nextGrabTransporter.RemoveItem(CurrentCustomer);
                }
                else
                {
                    Logic.RemoveFreeItemFromMap(CurrentCustomer, true, false);
                }

                // Marking the input cell keeps other grabbers from taking from it again in this
                // tick.
                ActiveComponent.Model.ManipulatorGrabbedFromPointThisTick.Add(inputs[0]);
                CraftInProgress = true;
            }
        }
        else
        {
            if (CraftInProgress)
            {
                // Time counts up from the grab. With WorkTime 8, the cycle completes on the eighth
                // tick after the grab and resets Time to 0.
                Time++;
                if (Time >= Data.WorkTime)
                {
                    PrevSaveValid = false;
                    Time = 0;
                    CraftInProgress = false;

                    if (CurrentCustomer != null)
                    {
                        // Only the first key of the receipt's Output is used as the served item.
                        string itemKey = new List<string>(CurrentSReceipt.Output.Keys)[0];
                        CatData currentCustomer = CurrentCustomer;
                        FinishedWorkingThisTick = true;


                        bool found = false;

                        // The search checks whether any observed request for the cat's base type
                        // names the served item.
                        foreach (Pair<int, string> kvp in ActiveComponent.Model.CurrentData.ObservedCatsAndRequestsByTier[currentCustomer.BaseCat.BaseCatType])
                        {
                            if (kvp.Second == itemKey)
                            {
                                found = true;
                                break;
                            }
                        }

                        // For an unobserved item the cat does not want, only a weaker loyalty roll
                        // happens before returning. The cat stays as CurrentCustomer with the
                        // cycle ended, so it is sent on the next tick.
                        if (!found)
                        {
                            if (!CurrentCustomer.DesiredItems.ContainsKey(itemKey))
                            {
                                // Max(1, …) keeps the divisor at least 1. With hype 1.2 and 3
                                // visits, the chance is 1.2 / 3 / 3 ≈ 0.13.
                                float num = Mathf.Max(1, CurrentCustomer.VisitedServiceBuildings.Count);
                                if (Logic.Random(0f, 1f) < (Logic.GetCurHype() / 3f) / num)
                                {
                                    CurrentCustomer.LoyaltyLevel++;
                                }

                                return;
                            }
                        }

                        // Here the full hype is used, divided by the number of visited buildings.
                        float num2 = Mathf.Max(1, CurrentCustomer.VisitedServiceBuildings.Count);
                        if (Logic.Random(0f, 1f) < Logic.GetCurHype() / num2)
                        {
                            CurrentCustomer.LoyaltyLevel++;
                        }

                        // A mass buyer that does not want the item leaves with only the loyalty
                        // roll, gaining no money or desire.
                        if (CurrentCustomer.MassBuyer && !CurrentCustomer.DesiredItems.ContainsKey(itemKey))
                        {
                            return;
                        }

                        if (!CurrentCustomer.DesiredItems.ContainsKey(itemKey))
                        {
                            // A missing desire entry starts at 0 so the increments below can add
                            // to it.
                            CurrentCustomer.DesiredItems.Add(itemKey, 0);
                        }

                        ItemData itemData = ActiveComponent.StaticData.Items.Find((ItemData j) => j.Id == itemKey);
                        // The first serving always adds the output amount and a random price
                        // between the item's MinCost and MaxCost. The loop gives two more rolls,
                        // each with chance GetCurHype(); with output 2 and both rolls won, desire
                        // rises by 6 and money gets three price rolls.
                        CurrentCustomer.Money += Logic.Random(itemData.MinCost, itemData.MaxCost);
                        CurrentCustomer.DesiredItems[itemKey] += CurrentSReceipt.Output[itemKey];
                        for (int i = 1; i < 3; i++)
                        {
                            if (Logic.Random(0f, 1f) < Logic.GetCurHype())
                            {
                                CurrentCustomer.DesiredItems[itemKey] += CurrentSReceipt.Output[itemKey];
                                CurrentCustomer.Money += Logic.Random(itemData.MinCost, itemData.MaxCost);
                            }
                        }
                    }
                }
            }

            // Sending runs in the same tick a cycle completes, unless an earlier return skipped
            // it, and is retried on every later tick until it succeeds.
            if (CurrentCustomer != null && !CraftInProgress)
            {
                TryUpdateNext();
                if (!nextNull)
                {
                    // The priority stop on the output building is cleared before each attempt and
                    // set again only when sending to a transporter fails.
                    next.StopedBecouseOfPriority = false;
                }

                // On success the cat is kept in SendCat and CurrentCustomer is cleared, so the
                // idle branch can take the next cat on the following tick.
                if (CanSendItem(outputs[0], CurrentCustomer))
                {
                    CanSend = true;
                    SendCat = CurrentCustomer;
                    SendItem(outputs[0], CurrentCustomer);
                    CurrentCustomer = null;
                }
                else if (!nextNull && next.IsTransporter)
                {
                    next.StopedBecouseOfPriority = true;
                }
            }
        }
    }
}
