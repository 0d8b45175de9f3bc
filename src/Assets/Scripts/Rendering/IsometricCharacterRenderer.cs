/*
 * Renders a layered eight-direction character and spawns ambient clouds around it. Animations is
 * rebuilt by RemakeCharacter when the game screen becomes ready or a feature changes. Awake maps
 * each StaticData layer id to the child AnimatedSprite of the same name. SetDirection picks an
 * animation key from movement and mode flags, spawns footstep effects while running, and swaps
 * sprites and sorting orders only when the key or direction changes. Update separately keeps up to
 * four clouds alive on a random timer scaled by CloudDensity.
 */
using System.Collections.Generic;
using UnityEngine;

public class IsometricCharacterRenderer : ActiveComponent
{
    /// <summary>
    /// Indexed by animation key, then layer id, then direction index; an empty frame array hides
    /// that layer.
    /// </summary>
    public Dictionary<string, Dictionary<string, List<Sprite[]>>> Animations = new Dictionary<string, Dictionary<string, List<Sprite[]>>>();

    /// <summary>
    /// The value -1 never matches a real index, so the next SetDirection always applies sprites.
    /// </summary>
    private int lastDirection = -1;
    private string lastKey = string.Empty;
    private Dictionary<string, AnimatedSprite> animatedSprites = new Dictionary<string, AnimatedSprite>();
    private float lastStepTime = -1f;
    public float StepsSpawnDelay = 0.17f;
    private Transform stepsPoint;
    /// <summary>
    /// Flips between 0 and 1 on each step, so a step sound plays on every other footprint.
    /// </summary>
    private int stepSoundId;
    private float CloudDelay = 6f;
    /// <summary>
    /// Starts at 0, so the first cloud can spawn on the first Update that passes the checks.
    /// </summary>
    private float CloudTimer;
    private List<GameObject> Clouds = new List<GameObject>();

    protected override void OnInit()
    {
        Model.OnGameScreenReady.AddListener(RemakeCharacter);
        // The footstep effects spawn at the position of this child.
        stepsPoint = gameObject.transform.Find("StepsPoint");
    }

    public void ChangeFeature(string slot, string id)
    {
        Model.CurrentData.CurrentCharacter[slot] = id;
        RemakeCharacter();
    }

    public void RemakeCharacter()
    {
        Animations = Logic.BuildCharacterAnimation();
        // Clearing both cached values forces the next SetDirection to apply the rebuilt sprites.
        lastDirection = -1;
        lastKey = string.Empty;
    }

    private void Awake()
    {
        if (StaticData == null)
            return;
        // Add throws on a duplicate layer id, and a missing child makes GetComponent throw on
        // null.
        foreach (CharacterLayer layer in StaticData.CharacterLayers)
            animatedSprites.Add(layer.Id, gameObject.transform.Find(layer.Id).GetComponent<AnimatedSprite>());
    }

    public void SetDirection(Vector2 direction, bool hoverboard = false, bool jetPack = false)
    {
        string key = "IDLE";
        int directionId = lastDirection;
        // Below 0.01 the character counts as standing. It keeps its last direction, or faces front
        // (index 2) if it has none yet.
        if (direction.magnitude < 0.01f)
        {
            if (Model.Fishing || Model.PrevUpdateWasFishing > 0)
                key = "FISHING";
            // This check comes after the fishing one, so gliding wins when both apply.
            if (Model.UsingJetPack)
                key = "GLIDING";
            if (directionId == -1)
                directionId = 2; //front
        }
        else
        {
            if (!jetPack)
            {
                if (!hoverboard)
                    key = "RUN";
                else
                    key = "HOVERING";
            }
            else
                key = "GLIDING";

            directionId = DirectionToIndex(direction, 8);
        }

        if (key == "RUN")
        {
            // Running fast divides the delay by 1.3, so the default 0.17 s becomes about 0.131 s.
            // In the editor no steps spawn.
            if ((Time.realtimeSinceStartup - lastStepTime) > StepsSpawnDelay / (Controller.Player.RunningFastManually ? 1.3f : 1f) && !Model.IsEditor)
            {
                // An empty trail resets the alternation, so the first step of a new trail plays a
                // sound.
                if (Model.Steps.Count == 0)
                    stepSoundId = 0;
                lastStepTime = Time.realtimeSinceStartup;
                GameObject stepFX = Instantiate(Logic.GetPrefab("FX/StepsFX"));
                stepFX.transform.position = stepsPoint.transform.position;
                // Index 0 rotates to -90 degrees, and each higher index turns a further -45
                // degrees.
                stepFX.transform.eulerAngles = new Vector3(0, 0, -45 * directionId - 90);
                SpriteRenderer stepRenderer = stepFX.GetComponent<SpriteRenderer>();
                // The sorting layer comes from the height at the player's cell, e.g. height 2
                // gives "Buildings2".
                stepRenderer.sortingLayerName = "Buildings" + Model.CurrentData.HeightMap[Model.CurrentData.PlayerCell.z][Model.CurrentData.PlayerCell.x, Model.CurrentData.PlayerCell.y].ToString();
                UIColor Color = Logic.GetUIColor("STEPS_COLOR_" + Model.CurrentData.Bioms[Model.CurrentData.PlayerCell.z][Model.CurrentData.PlayerCell.x, Model.CurrentData.PlayerCell.y]);
                if (Color == null)
                    Color = Logic.GetUIColor("STEPS_COLOR_DEFAULT");
                stepRenderer.color = Color.AsNormalizedFloat();
                stepRenderer.transform.GetComponent<ReduceOpacityAndDestroy>().DefaultColor = stepRenderer.color;
                Model.Steps.Add(stepRenderer.gameObject);
                // Destroyed steps compare equal to null and are pruned; stepping i back rechecks
                // the element that shifted into the slot.
                for (int i = 0; i < Model.Steps.Count; i++)
                {
                    if (Model.Steps[i] == null)
                    {
                        Model.Steps.RemoveAt(i);
                        i--;
                    }
                }

                if (stepSoundId == 0)
                    Sound.PlayRandomSound("STEP_SOUND", SoundGroup.ENVIRONMENT);
                stepSoundId = 1 - stepSoundId;
            }
        }
        else
            lastStepTime = Time.realtimeSinceStartup;

        if (directionId != lastDirection || key != lastKey)
        {
            foreach (KeyValuePair<string, AnimatedSprite> animatedSprite in animatedSprites)
            {
                // Every key needs an entry for each layer and direction, or this lookup throws.
                if (Animations[key][animatedSprite.Key][directionId].Length == 0)
                    animatedSprite.Value.gameObject.SetActive(false);
                else
                {
                    animatedSprite.Value.gameObject.SetActive(true);
                    animatedSprite.Value.SetSprites(Animations[key][animatedSprite.Key][directionId], -1, -1);
                    animatedSprite.Value.SetFirstFrame();
                    animatedSprite.Value.transform.localScale = 0.37f * Vector3.one;
                }
            }

            // LayerOrder lists layer ids separated by semicolons; the first gets sortingOrder 1
            // and later ones stack above it.
            string[] layerOrders = StaticData.AnimationDirections[directionId].LayerOrder.Split(';');
            int orderId = 1;
            foreach (string layerOrder in layerOrders)
            {
                animatedSprites[layerOrder].Img.sortingOrder = orderId;
                orderId++;
            }
        }

        lastKey = key;
        lastDirection = directionId;

        // This runs on every call, not only on a change, so each layer is re-enabled and its cycle
        // time recalculated.
        foreach (KeyValuePair<string, AnimatedSprite> animatedSprite in animatedSprites)
        {
            animatedSprite.Value.enabled = true;
            animatedSprite.Value.Img.enabled = true;
            animatedSprite.Value.SetFullCycleTime(animatedSprite.Value.frames.Length / animatedSprite.Value.fps);
        }

        if (Model.IsEditor)
            gameObject.SetActive(false);
    }

    /// <summary>
    /// Slices are centred on their directions by adding half a step before flooring. With 8 slices,
    /// right gives -90+22.5+360=292.5, floor(292.5/45)=6, and 8-(7%8)-1=0. Down gives
    /// 180+22.5=202.5, floor 4, and 8-5-1=2. So right, down, left and up map to 0, 2, 4 and 6, and
    /// every result lies in 0 to sliceCount-1.
    /// </summary>
    public static int DirectionToIndex(Vector2 dir, int sliceCount)
    {
        Vector2 normDir = dir.normalized;
        float step = 360f / sliceCount;
        float halfstep = step / 2;
        float angle = Vector2.SignedAngle(Vector2.up, normDir);
        angle += halfstep;
        if (angle < 0)
            angle += 360;
        float stepCount = angle / step;
        return (sliceCount - (Mathf.FloorToInt(stepCount) + 1) % sliceCount) - 1;
    }

    public static int[] AnimatorStringArrayToHashArray(string[] animationArray)
    {
        // The hashes keep the order of the input names.
        int[] outArray = new int[animationArray.Length];
        for (int i = 0; i < animationArray.Length; i++)
            outArray[i] = Animator.StringToHash(animationArray[i]);
        return outArray;
    }

    private void Update()
    {
        if (Controller == null)
            return;
        if (Controller.Camera == null)
            return;
        if (Model == null)
            return;
        if (Model.CurrentData == null)
            return;

        CloudTimer -= Time.deltaTime;
        // Zero density, or depth 1 below, removes all clouds at once and spawns none.
        if (Model.CurrentData.CloudDensity == 0)
        {
            for (int i = 0; i < Clouds.Count; i++)
            {
                if (Clouds[i] != null)
                    DestroyImmediate(Clouds[i]);
            }
            Clouds.Clear();
            return;
        }

        if (Model.CurrentData.CurDepth == 1)
        {
            for (int i = 0; i < Clouds.Count; i++)
            {
                if (Clouds[i] != null)
                    DestroyImmediate(Clouds[i]);
            }
            Clouds.Clear();
            return;
        }

        if (CloudTimer > 0)
            return;

        // Clouds that were destroyed elsewhere are dropped, so they don't count toward the cap of
        // four.
        for (int i = 0; i < Clouds.Count; i++)
        {
            if (Clouds[i] == null)
            {
                Clouds.RemoveAt(i);
                i--;
            }
        }

        if (Clouds.Count >= 4)
            return;

        // A 4% roll gives a 120 s pause. Otherwise a second, independent 20% roll (about 19%
        // overall) gives 15 s, and the remaining cases get 4 to 8 s.
        CloudDelay = Logic.Random(4f, 8f);
        if (Logic.Random(0, 1f) < 0.04f)
            CloudDelay = 120f;
        else if (Logic.Random(0, 1f) < 0.2f)
            CloudDelay = 15f;

        // Dividing by half the density shortens the wait as density grows: a 6 s delay becomes 3 s
        // at density 4 and 12 s at density 1.
        CloudTimer = (CloudDelay / (Model.CurrentData.CloudDensity / 2f));
        GameObject Cloud = Instantiate(Logic.GetRandomCloudPrefab());
        Vector2 shift = Controller.Player.GetCurrentCameraShift();
        shift.y += 15;
        if (Logic.Random(0, 1f) < 0.5f)
            shift.x += Logic.Random(-75f, -50f);
        else
            shift.x += Logic.Random(50f, 75f);
        // The offset is subtracted, so the cloud lands 50 to 75 units to one side horizontally and
        // at a random height within ±(camera shift y + 15).
        Cloud.transform.position = transform.position - new Vector3(shift.x, Logic.Random(-shift.y, shift.y), 0);
        Cloud.transform.localScale *= Logic.Random(0.8f, 1.2f);
        // Each axis is mirrored independently with a 50% chance, which varies the cloud's look.
        if (Logic.Random(0, 1f) < 0.5f)
            Cloud.transform.localScale = new Vector3(Cloud.transform.localScale.x, -Cloud.transform.localScale.y, 1);
        if (Logic.Random(0, 1f) < 0.5f)
            Cloud.transform.localScale = new Vector3(-Cloud.transform.localScale.x, Cloud.transform.localScale.y, 1);

        Clouds.Add(Cloud);
    }
}
