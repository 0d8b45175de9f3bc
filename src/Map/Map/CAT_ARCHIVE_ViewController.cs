/*
 * Chooses an archive building's sprite from its cube category: a looping animation while the cube
 * is present, and the matching _EMPTY sprite once it is removed. With no building, the sprite
 * comes from the map controller's current data id. Update watches CubeRemoved and swaps the
 * animation for the empty sprite the first time it becomes true.
 */
using UnityEngine;

public class CAT_ARCHIVE_ViewController : BuildingViewController
{
    CatArchive archive;

    public override void AssociateWithBuilding(Building b)
    {
        base.AssociateWithBuilding(b);
        archive = b as CatArchive;

        // A view can be re-associated, so any earlier animation component is removed before a new
        // one is added.
        if (animatedSprite != null)
        {
            Destroy(animatedSprite);
        }

        if (b != null)
        {
            if (!archive.CubeRemoved)
            {
                var animSpritePrefab = Logic.GetBuildingsSpriteWithRotation(b.Data.Id + "_" + archive.CubeCategory, 0, false);

                // The animation is added only when there is more than one frame; in the editor the
                // frames are set but not played.
                if (animSpritePrefab != null && animSpritePrefab.Length > 1)
                {
                    animatedSprite = _sprite.gameObject.AddComponent<AnimatedSprite>();
                    _sprite.sprite = animSpritePrefab[0];
                    animatedSprite.SetSprites(animSpritePrefab, Building.Data.Width, Building.Data.Height);
                    animatedSprite.SetFullCycleTime(1.3333f);
                    if (!Model.IsEditor)
                    {
                        animatedSprite.PlayLoop();
                    }
                }
            }
            else
            {
                _sprite.sprite = Logic.GetBuildingSpriteWithRotation(b.Data.Id + "_" + archive.CubeCategory + "_EMPTY", 0);
            }
        }
        else
        {
            _sprite.sprite = Logic.GetBuildingSpriteWithRotation(Controller.MapController.CurrentData.Id, 0);
        }

        Redraw();
    }

    protected override void Redraw()
    {
        if (animatedSprite != null)
        {
            animatedSprite.enabled = true;
        }
    }

    private void Update()
    {
        if (archive != null && archive.CubeRemoved)
        {
            // A destroyed component compares equal to null on later frames, so this swap runs only
            // once.
            if (animatedSprite != null)
            {
                _sprite.sprite = Logic.GetBuildingSpriteWithRotation(archive.Data.Id + "_" + archive.CubeCategory + "_EMPTY", 0);
                Destroy(animatedSprite);
                SetScale();
            }
        }
    }
}
