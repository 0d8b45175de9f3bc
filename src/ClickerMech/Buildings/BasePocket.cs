/*
 * Defines the default behaviour of an item container: queries report nothing receivable, held or
 * removed, and mutators do nothing, so subclasses override only what they support. The one shared
 * rule is in the CanReceive overloads. They refuse items while this pocket is the source of an
 * active drag operation, then compare the requested count with GetReceivableCount. PrevSaveValid
 * and prevSave form a save cache that subclasses fill in ToJson and must invalidate whenever their
 * contents change.
 */
using System.Collections.Generic;
using UnityEngine;



[Newtonsoft.Json.JsonConverter(typeof(GlobalSettings.JsonManualConverter))]
public class BasePocket
{
    /// <summary>
    /// When true, subclasses return prevSave from ToJson instead of rebuilding the JSON, so any
    /// change to the contents must set it back to false.
    /// </summary>
    public bool PrevSaveValid = false;
    public bool PocketUpdated = false;

    /// <summary>
    /// Kept up to date by subclasses; IsEmpty reads only this counter, not the stored items.
    /// </summary>
    public int TotalCount;

    public virtual Dictionary<string, int> GetItemCountWithKeys()
    {
        return null;
    }

    public virtual string ToJson(Newtonsoft.Json.JsonSerializer serializer)
    {
        return string.Empty;
    }

    protected string prevSave = System.String.Empty;

    public Unity.Components.Events.WeakEvent OnPocketUpdated = new Unity.Components.Events.WeakEvent();



    public Dictionary<string, int> receiptRequirements = new Dictionary<string, int>();

    public BasePocket()
    {
    }

    public virtual bool IsEmpty()
    {
        return TotalCount == 0;
    }



    //Check if it can accommodate 1 additional piece of an item
    public virtual bool CanReceive(ItemData item)
    {        
        return false;
    }


    public virtual bool CanReceive(string itemType, int quality)
    {
        // Refuses when the drag controller is initialized, its source is this pocket and the
        // dragged item type is non-empty, so an item cannot be dropped back into the pocket it is
        // being dragged from.
        if (ActiveComponent.Controller.DragNDropController.SourceInited && ActiveComponent.Controller.DragNDropController.Source == this && ActiveComponent.Controller.DragNDropController.GetItemType().Length>0)
            return false;
        return CanReceive(itemType, quality, 1);
    }

    public virtual bool CanReceive(string itemType, int quality,int count,bool ignoreSource = false, bool manualSet =false, bool forceAdd = false)
    {        
        // Same drag-source check as the two-argument overload, skipped when ignoreSource is set.
        if (!ignoreSource && ActiveComponent.Controller.DragNDropController.SourceInited && ActiveComponent.Controller.DragNDropController.Source == this && ActiveComponent.Controller.DragNDropController.GetItemType().Length>0)
            return false;
        // With the base GetReceivableCount of 0, any count of 1 or more is refused and a count of
        // 0 is accepted.
        var recievableCount = GetReceivableCount(itemType, quality);
        return count <= recievableCount;
    }

    public virtual int GetReceivableCount(string itemType, int quality)
    {
        return 0;
    }

    public virtual int Count(string itemType, int quality)
    {
        return 0;
    }

    public virtual ItemData PeekItem()
    {
        return null;
    }
    public virtual ItemData PeekItem(string itemId, int quality)
    {
        return null;
    }

    public virtual bool Remove(ItemData item, bool invoke = true)
    {
        return false;
    }

    /// <summary>
    /// Not virtual, so subclasses cannot override it; calls to this overload always return false.
    /// </summary>
    public bool Remove(string itemId, int quality)
    {
        return false;
    }

    public virtual bool RemoveItems(string itemId, int quality, int count, bool invoke = true)
    {
        return false;
    }


    public virtual void AddItem(string itemId, int quality = 0, bool invoke = true)
    {
        // Single-item adds go through AddItems with a count of 1, so a subclass that overrides
        // AddItems also covers AddItem.
        AddItems(itemId, quality, 1, invoke);
    }

    public virtual void AddItems(string itemId, int quality = 0, int count = 1, bool invoke = true)
    {

    }
    
    public virtual void Clear()
    {
        
    }

    public virtual void MoveAllToPocket(string itemType)
    {
    }

    public virtual void MoveAllToPocket(string itemType, int quality)
    {

    }

    public virtual void MoveAllToPocket()
    {

    }

    public virtual void MoveHalfToPocket()
    {

    }

    public virtual void MoveHalfToPocket(string itemType)
    {

    }

    public virtual void MoveHalfToPocket(string itemType, int quality)
    {

    }
    
    /// <summary>
    /// Adds a single item to a pocket
    /// </summary>
    /// <param name="item">Item to be added</param>
    /// <param name="invokeUpdateEvent">True if update event should be called.</param>
    /// <param name="ignoreSource">True if pocket should ignore information on which pocket is source of the drag n drop operation </param>
    /// <returns></returns>
    public virtual bool Add(ItemData item, bool invokeUpdateEvent = true, bool ignoreSource = false, bool manualSet = false, bool forceAdd = false)
    {
        return false;
    }

    public virtual void AddSize(int size)
    {
        
    }
}
