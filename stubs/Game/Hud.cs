// Stand-in for the game's screen and input types the plugin calls or patches: MessageHud, Minimap,
// ZInput, PlayerController, GameCamera, Menu and Game. Written from the plugin's callers; the
// Harmony targets have real bodies and are never inlined, so patches take effect.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public static MessageHud instance;

    /// <summary>
    /// Stand-in: every text shown, in order, for a host to print and tests to read.
    /// </summary>
    public List<string> m_messages = new List<string>();

    public enum MessageType
    {
        TopLeft,
        Center
    }

    public void ShowMessage(MessageType type, string text)
    {
        m_messages.Add(text);
    }

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(instance, this))
        {
            instance = null;
        }
    }
}

public class Minimap : MonoBehaviour
{
    public static Minimap instance;

    /// <summary>
    /// Stand-in: the pins on the map.
    /// </summary>
    public List<PinData> m_pins = new List<PinData>();

    public enum PinType
    {
        Icon3
    }

    public class PinData
    {
        public string m_name;
        public Vector3 m_pos;
        public Sprite m_icon;
        public PinType m_type;
        public UnityEngine.UI.Image m_iconElement;
        public PinNameData m_NamePinData;
    }

    public class PinNameData
    {
        public TMPro.TMP_Text PinNameText;
        public GameObject PinNameGameObject;
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID, string author)
    {
        GameObject iconObject = new GameObject("Pin " + name);
        iconObject.AddComponent<RectTransform>();
        UnityEngine.UI.Image icon = iconObject.AddComponent<UnityEngine.UI.Image>();

        GameObject nameObject = new GameObject("PinName " + name);
        TMPro.TMP_Text nameText = nameObject.AddComponent<TMPro.TMP_Text>();
        nameText.SetText(name);

        PinData pin = new PinData
        {
            m_name = name,
            m_pos = pos,
            m_type = type,
            m_iconElement = icon,
            m_NamePinData = new PinNameData
            {
                PinNameText = nameText,
                PinNameGameObject = nameObject
            }
        };
        m_pins.Add(pin);
        return pin;
    }

    public bool RemovePin(PinData pin)
    {
        if (!m_pins.Remove(pin))
        {
            return false;
        }

        if (pin.m_iconElement != null)
        {
            Destroy(pin.m_iconElement.gameObject);
        }

        if (pin.m_NamePinData != null && pin.m_NamePinData.PinNameGameObject != null)
        {
            Destroy(pin.m_NamePinData.PinNameGameObject);
        }

        return true;
    }

    /// <summary>
    /// Places each pin's icon on the screen (a 32x32 box centred at (x + 500, z + 500)) and shows
    /// every pin's name.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePins()
    {
        foreach (PinData pin in m_pins)
        {
            if (pin.m_iconElement != null && pin.m_iconElement.rectTransform != null)
            {
                pin.m_iconElement.rectTransform.rect = new Rect(pin.m_pos.x + 500f - 16f, pin.m_pos.z + 500f - 16f, 32f, 32f);
            }

            if (pin.m_NamePinData != null && pin.m_NamePinData.PinNameGameObject != null)
            {
                pin.m_NamePinData.PinNameGameObject.SetActive(true);
            }
        }
    }

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
        UpdatePins();
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(instance, this))
        {
            instance = null;
        }
    }
}

public static class ZInput
{
    private static readonly HashSet<int> s_heldMouseButtons = new HashSet<int>();
    private static readonly HashSet<string> s_heldButtons = new HashSet<string>();

    public static bool GetKeyDown(KeyCode key, bool logWarning = true)
    {
        return Input.GetKeyDown(key);
    }

    public static bool GetKey(KeyCode key, bool logWarning = true)
    {
        return Input.GetKey(key);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetMouseButtonDown(int button)
    {
        return s_heldMouseButtons.Contains(button);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetMouseButton(int button)
    {
        return s_heldMouseButtons.Contains(button);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetMouseButtonUp(int button)
    {
        return s_heldMouseButtons.Contains(button);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name)
    {
        return s_heldButtons.Contains(name);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButton(string name)
    {
        return s_heldButtons.Contains(name);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonUp(string name)
    {
        return s_heldButtons.Contains(name);
    }

    /// <summary>
    /// Stand-in: holds or releases a named button ("Attack", ...) until changed again.
    /// </summary>
    public static void SetButton(string name, bool held)
    {
        if (held)
        {
            s_heldButtons.Add(name);
        }
        else
        {
            s_heldButtons.Remove(name);
        }
    }

    /// <summary>
    /// Stand-in: holds or releases a mouse button until changed again.
    /// </summary>
    public static void SetMouseButton(int button, bool held)
    {
        if (held)
        {
            s_heldMouseButtons.Add(button);
        }
        else
        {
            s_heldMouseButtons.Remove(button);
        }
    }
}

public class PlayerController : MonoBehaviour
{
    /// <summary>
    /// The stand-in always takes input unless a patch says otherwise.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput(bool look)
    {
        return true;
    }
}

public class GameCamera : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMouseCapture()
    {
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
    }

    private void Update()
    {
        UpdateMouseCapture();
    }
}

public class Menu : MonoBehaviour
{
    public static Menu instance;

    /// <summary>
    /// Stand-in: whether the game menu is showing.
    /// </summary>
    public bool m_visible;

    private void Awake()
    {
        instance = this;
    }

    // Escape opens the menu when closed and closes it when open.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (ZInput.GetKeyDown(KeyCode.Escape))
        {
            m_visible = !m_visible;
        }
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(instance, this))
        {
            instance = null;
        }
    }
}

public class Game : MonoBehaviour
{
    public static int m_worldLevel;

    /// <summary>
    /// Stand-in: the game whose session started last.
    /// </summary>
    public static Game instance;

    /// <summary>
    /// Stand-in: starts the session again (as another peer in a two-peer host), so the
    /// postfixes on Start run once more.
    /// </summary>
    public void StartSession()
    {
        Start();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        instance = this;
    }
}
