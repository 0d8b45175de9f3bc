// Does Unity's part for the game's scripts: creates the start class, builds the roots each scene expects,
// runs the frame loop and plays a script of player commands (see README.md).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Soldadex.Operator;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Host
{
    public sealed class GameHost
    {
        readonly TextWriter output;
        int frames;

        public GameHost(TextWriter output)
        {
            this.output = output;
        }

        /// <summary>Starts the game as the player does: the start object, then the main menu scene. The scene's
        /// roots are found by name, so the stand-in builds them blank, as the scene file would hold them.</summary>
        public void Start()
        {
            Headless.Reset();
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;
            new GameObject("Program").AddComponent<Program>();
            Frames(3);
        }

        static void OnSceneLoaded(UnityEngine.SceneManagement.Scene scene, LoadSceneMode mode)
        {
            if (scene.name == "MAIN_MENU")
            {
                GameObject.Find("MainMenu").AddComponent<MenuViewController>();
                // The menu binds its windows by their base type; the scene holds each window's own class.
                GameObject.Find("MainMenu/WindowsContainer/LoadGameWindow").AddComponent<LoadWindowController>();
                GameObject.Find("MainMenu/WindowsContainer/CommunityWindow").AddComponent<CommunityWindow>();
                GameObject.Find("MainMenu/WindowsContainer/SettingsWindow").AddComponent<SettingsWindow>();
                GameObject.Find("MainMenu/WindowsContainer/AchievementsWindow").AddComponent<AchievementWindow>();
                GameObject.Find("MainMenu/WindowsContainer/ScenariosAndEditor").AddComponent<ScenariosAndEditor>();
                GameObject.Find("MainMenu/WindowsContainer/MapGeneration").AddComponent<MapGenerationWindow>();
                GameObject.Find("MainMenu/WindowsContainer/TutorialsWindow").AddComponent<TutorialWindow>();
                GameObject.Find("MainMenu/CreditsWindow").AddComponent<CreditsWindow>();
                // The editor's map width runs from a ruin's size up to the largest map.
                Slider width = GameObject.Find("MainMenu/WindowsContainer/ScenariosAndEditor/Panel/MapSizeSetting/MapWidthSlider").AddComponent<Slider>();
                width.minValue = 10f;
                width.maxValue = 512f;
                // The cursor is drawn big for any size above 1; it runs from the normal cursor to three times its size.
                Range("MainMenu/WindowsContainer/SettingsWindow/Settings/Container/Scroll View/Viewport/GroupBack/AccessebilityOptions/CursorSettings/CursorSizeSlider", 1f, 3f, false);
                BuildKeySlots("MainMenu/WindowsContainer/SettingsWindow/Controls/ControlsPanel");
                GameObject.Find("Cursor").AddComponent<CursorSizeViewController>();
                GameObject tools = GameObject.Find("OperatorTools");
                tools.tag = "OperatorTools";
                tools.AddComponent<DestroyIfDuplicateObject>();
                tools.AddComponent<OperatorTools>();
            }
            else if (scene.name == "GAME")
            {
                GameObject.Find("FadeImage").AddComponent<Fade>();
                // The view settings the Controller finds by type (hovered buildings are tinted with the highlight colour).
                GameObject.Find("ViewSettings").AddComponent<ViewSettings>().HighlightColor = new Color(0.7f, 0.9f, 1f);
                // The comics view shows six slide images and a big slide; the text slides sit on the view itself.
                for (int i = 0; i < 6; i++) Built("UI/Comics/Slides", i.ToString()).AddComponent<Image>();
                Built("UI/Comics", "BigSlide").AddComponent<Image>();
                // The tool bar spans the width of the screen, as the scene lays it out.
                ((RectTransform)GameObject.Find("Tools/Panel").transform).sizeDelta = new Vector2(1920f, 100f);
                // The craft queues' panels hold a row of 18 entries, as many as the queue shows before its "+N".
                foreach (string queue in new[] { "CraftQueue", "UI/Receipts/Panel/CraftQueue" }) ((RectTransform)GameObject.Find(queue + "/Panel").transform).sizeDelta = new Vector2(1800f, 100f);
                // Confirmations that the scene holds hidden until the code shows them.
                GameObject.Find("UI/Research/Hostel/DismissRemoveContainer").SetActive(false);
                // The in-game menu's sliders: max zoom between the camera's least and greatest size, line attach from
                // snapping at the first cell, cloud density (shown halved) from none, and the cursor size as in the settings.
                const string options = "UI/Settings/Settings/GameplayOptions/Panel/Viewport/Content/";
                Range(options + "Gameplay/GameplayContainer/MaxZoom/MaxZoomSlider", ActiveComponent.StaticData.Settings.MinZoom, ActiveComponent.StaticData.Settings.MaxZoom, true);
                Range(options + "Gameplay/GameplayContainer/LineAttach/LineAttachSlider", 1f, 20f, true);
                Range(options + "Other/OtherContainer/CloudDensity/CloudDensitySlider", 0f, 10f, true);
                Range(options + "Other/OtherContainer/CursorSettings/CursorSizeSlider", 1f, 3f, false);
            }
        }

        /// <summary>A slider the scene lays out with its range.</summary>
        static void Range(string path, float min, float max, bool whole)
        {
            Slider slider = GameObject.Find(path).AddComponent<Slider>();
            slider.maxValue = max;
            slider.minValue = min;
            slider.wholeNumbers = whole;
        }

        /// <summary>A scene object whose children are all known: looking up any other child finds nothing.</summary>
        static GameObject Built(string parentPath, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(GameObject.Find(parentPath).transform, false);
            return go;
        }

        /// <summary>The controls panel holds a key slot for each key of each group, as the scene file lays them out.</summary>
        static void BuildKeySlots(string panel)
        {
            foreach (KeyValuePair<string, KeyCode[]> group in ActiveComponent.Model.GlobalData.InputController.Keys)
            {
                for (int i = 0; i < group.Value.Length; i++)
                {
                    GameObject.Find(panel + "/" + group.Key + "/" + i + "/Text").AddComponent<TextMeshProUGUI>();
                    ControlCatcher slot = GameObject.Find(panel + "/" + group.Key + "/" + i).AddComponent<ControlCatcher>();
                    slot.KeyGroup = group.Key;
                    slot.GroupId = i;
                }
            }
        }

        public void Frames(int count)
        {
            for (int i = 0; i < count && !Headless.QuitRequested; i++)
            {
                Headless.Frame();
                frames++;
            }
        }

        /// <summary>Finds a scene object by path; "Name[N]" picks the N-th (from 0) child of that name, for lists of clones;
        /// without [N] the active one of several children of that name, as a player's click would.</summary>
        static GameObject Find(string path)
        {
            GameObject go = null;
            foreach (string part in path.Split('/'))
            {
                int open = part.LastIndexOf('[');
                if (open < 0 || !part.EndsWith("]"))
                {
                    go = go == null ? GameObject.Find(part) : (go.transform.Cast<Transform>().FirstOrDefault(t => t.name == part && t.gameObject.activeSelf) ?? go.transform.Find(part))?.gameObject;
                }
                else
                {
                    string name = part.Substring(0, open);
                    int index = int.Parse(part.Substring(open + 1, part.Length - open - 2));
                    go = go.transform.Cast<Transform>().Where(t => t.name == name).ElementAtOrDefault(index)?.gameObject;
                }
                if (go == null) throw new InvalidOperationException("no object at " + path);
            }
            return go;
        }

        /// <summary>Clicks with mouse button B (0 left, 1 right); a Button or Toggle answers only the left one. The handlers see
        /// the button's release (GetMouseButtonUp), as in Unity; the frames after it don't, so the map takes no click of its own.</summary>
        public void Click(string path, int mouseButton)
        {
            GameObject go = Find(path);
            var data = new PointerEventData(EventSystem.current) { position = Input.mousePosition, button = (PointerEventData.InputButton)mouseButton };
            Headless.PointerOver = go;
            go.TryGetComponent(out Button button);
            go.TryGetComponent(out Toggle toggle);
            Headless.SetMouseButtonUp(mouseButton, true);
            if (button != null && mouseButton == 0)
            {
                if (!go.activeInHierarchy || !button.IsInteractable()) throw new InvalidOperationException(path + " can't be clicked: " + (go.activeInHierarchy ? "not interactable" : "not active"));
                button.onClick.Invoke();
            }
            else if (toggle != null && mouseButton == 0)
            {
                if (!go.activeInHierarchy || !toggle.IsInteractable()) throw new InvalidOperationException(path + " can't be clicked");
                toggle.isOn = !toggle.isOn;
            }
            foreach (IPointerClickHandler handler in go.GetComponents<IPointerClickHandler>())
            {
                if (handler is Selectable) continue;
                if (!go.activeInHierarchy) throw new InvalidOperationException(path + " is not active");
                handler.OnPointerClick(data);
            }
            Headless.SetMouseButtonUp(mouseButton, false);
            Frames(1);
        }

        public void Hover(string path)
        {
            GameObject go = Find(path);
            var data = new PointerEventData(EventSystem.current) { position = Input.mousePosition };
            if (Headless.PointerOver != null && Headless.PointerOver)
            {
                foreach (IPointerExitHandler handler in Headless.PointerOver.GetComponents<IPointerExitHandler>()) handler.OnPointerExit(data);
            }
            Headless.PointerOver = go;
            foreach (IPointerEnterHandler handler in go.GetComponents<IPointerEnterHandler>()) handler.OnPointerEnter(data);
            Frames(1);
        }

        public void Key(string name, string mode)
        {
            KeyCode key = (KeyCode)Enum.Parse(typeof(KeyCode), name, true);
            if (mode != "up") Headless.SetKey(key, true);
            if (mode == "down") { Frames(1); return; }
            if (mode == "up") { Headless.SetKey(key, false); Frames(1); return; }
            Frames(1);
            Headless.SetKey(key, false);
            Frames(1);
        }

        /// <summary>Moves the mouse off the interface to a point of the screen.</summary>
        public void Pointer(Vector2 screen)
        {
            Headless.PointerOver = null;
            Headless.SetMousePosition(screen);
            Frames(1);
        }

        public void Type(string path, string text)
        {
            if (!Find(path).TryGetComponent(out TMP_InputField field)) throw new InvalidOperationException(path + " is not an input field");
            field.text = text;
            Frames(1);
        }

        public void Select(string path, string value)
        {
            GameObject go = Find(path);
            if (go.TryGetComponent(out TMP_Dropdown dropdown)) dropdown.value = int.Parse(value);
            else if (go.TryGetComponent(out Slider slider)) slider.value = float.Parse(value, CultureInfo.InvariantCulture);
            else throw new InvalidOperationException(path + " is neither a dropdown nor a slider");
            Frames(1);
        }

        public void Print(string path)
        {
            foreach (Transform t in Find(path).GetComponentsInChildren<Transform>())
            {
                GameObject go = t.gameObject;
                string value = null;
                if (go.TryGetComponent(out Image image) && image.sprite != null) value = "(" + image.sprite.name + ")";
                if (go.TryGetComponent(out TMP_Text text) && !string.IsNullOrEmpty(text.text)) value = text.text;
                if (go.TryGetComponent(out Toggle toggle)) value = toggle.isOn ? "on" : "off";
                if (go.TryGetComponent(out Slider slider)) value = slider.value.ToString(CultureInfo.InvariantCulture);
                if (go.TryGetComponent(out TMP_Dropdown dropdown)) value = dropdown.value + " of " + string.Join("|", dropdown.options.Select(o => o.text));
                if (go.TryGetComponent(out TMP_InputField field)) value = "[" + field.text + "]";
                if (value != null) output.WriteLine(PathOf(t) + ": " + value);
            }
        }

        static string PathOf(Transform t)
        {
            var names = new List<string>();
            for (; t != null; t = t.parent) names.Add(t.name);
            names.Reverse();
            return string.Join("/", names);
        }

        public bool Run(IEnumerable<string> script)
        {
            foreach (string raw in script)
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (Headless.QuitRequested) break;
                List<string> parts = Words(line);
                string arg = parts.Count > 1 ? parts[1] : "";
                string rest = parts.Count > 2 ? string.Join(" ", parts.Skip(2)) : "";
                try
                {
                    switch (parts[0])
                    {
                        case "frames": Frames(int.Parse(arg)); break;
                        case "seconds": Frames((int)Math.Ceiling(float.Parse(arg, CultureInfo.InvariantCulture) / Math.Max(Time.deltaTime, 1e-3f))); break;
                        case "click": Click(arg, rest.Length > 0 ? int.Parse(rest) : 0); break;
                        case "hover": Hover(arg); break;
                        case "key": Key(arg, rest); break;
                        case "mouse": Pointer(new Vector2(float.Parse(arg, CultureInfo.InvariantCulture), float.Parse(rest, CultureInfo.InvariantCulture))); break;
                        case "cell": Pointer(Camera.main.WorldToScreenPoint(new Vector3(int.Parse(arg), int.Parse(rest), 0f))); break;
                        case "press": Headless.SetMouseButton(int.Parse(arg), true); Frames(1); break;
                        case "release": Headless.SetMouseButton(int.Parse(arg), false); Frames(1); break;
                        case "type": Type(arg, rest); break;
                        case "select": Select(arg, rest); break;
                        case "print": Print(arg); break;
                        case "echo": output.WriteLine(line.Substring(5)); break;
                        default: throw new InvalidOperationException("unknown command");
                    }
                }
                catch (Exception e)
                {
                    output.WriteLine("error: " + line + ": " + e.Message);
                    return false;
                }
                foreach (string url in Headless.OpenedUrls) output.WriteLine("opened " + url);
                Headless.OpenedUrls.Clear();
            }
            if (Headless.QuitRequested)
            {
                Headless.Quit();
                output.WriteLine("quit after " + frames + " frames");
            }
            return true;
        }

        /// <summary>Splits a command line into words; a word in double quotes may hold spaces.</summary>
        static List<string> Words(string line)
        {
            var words = new List<string>();
            for (int i = 0; i < line.Length; i++)
            {
                if (line[i] == ' ') continue;
                int end;
                if (line[i] == '"')
                {
                    end = line.IndexOf('"', i + 1);
                    if (end < 0) end = line.Length;
                    words.Add(line.Substring(i + 1, end - i - 1));
                }
                else
                {
                    end = line.IndexOf(' ', i);
                    if (end < 0) end = line.Length;
                    words.Add(line.Substring(i, end - i));
                }
                i = end;
            }
            return words;
        }

        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: dotnet run --project host -- SCRIPT");
                return 2;
            }
            var host = new GameHost(Console.Out);
            host.Start();
            return host.Run(File.ReadAllLines(args[0])) ? 0 : 1;
        }
    }
}
