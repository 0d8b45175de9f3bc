/*
 * Base heat map view: SetData stores the model and resets prevTotalCou to -1, while RedrawMap does
 * nothing here.
 */
using UnityEngine;

public class ModelHeatMap : ActiveComponent
{
    protected MLModel curModel;


    public override void Init()
    {
        base.Init();
        SceneBindContainer.BindObjects(this, this.transform);
    }


    public virtual void SetData(MLModel model)
    {
        curModel = model;
        prevTotalCou = -1;
    }


    protected int prevTotalCou = -1;
    public virtual void RedrawMap(int totalCou = 0)
    {

    }
}
