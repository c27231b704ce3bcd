/*
 * Stand-in for the game's Minimap (host program), with the vanilla behaviour the mod works on:
 * the 2048x2048 explored bitsets (own and others') and fog texture (red: own fog, green: shared
 * fog), pins with the name popup, left-clicks and removal, the shared-map fade on the map
 * shaders, the profile and cartography-table map data, and the large map's "Visible on map" and
 * "Shared map" checkboxes. The runner calls the entry points that the player's input reaches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Splatform;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Minimap : MonoBehaviour
{
    public enum PinType
    {
        Icon0,
        Icon1,
        Icon2,
        Icon3,
        Death,
        Bed,
        Icon4,
        Shout,
        Boss,
        Ping,
    }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public PlatformUserID m_author;
        public Image m_iconElement;
    }

    public static Minimap instance;

    public const int TextureSize = 2048;

    /// <summary>World metres per map pixel.</summary>
    public float m_pixelSize = 12f;
    /// <summary>How far from the cursor a click finds a pin, in metres.</summary>
    public float m_removeRadius = 10f;
    public Toggle m_publicPosition;
    public GameObject m_largeRoot;
    public TMP_InputField m_nameInput;

    private BitArray m_explored = new(TextureSize * TextureSize);
    private BitArray m_exploredOthers = new(TextureSize * TextureSize);
    private Texture2D m_fogTexture = new(TextureSize, TextureSize);
    private List<PinData> m_pins = new();
    private PinData m_namePin;
#pragma warning disable CS0414 // read by the mod, by name
    private bool m_hasGenerated;
#pragma warning restore CS0414
    private float m_sharedMapDataFade = 1f;
    private Material m_mapSmallShader = new();
    private Material m_mapLargeShader = new();
    /// <summary>Where on the map the player last pointed, in world coordinates.</summary>
    private Vector3 m_cursorPos;

    private void Awake()
    {
        instance = this;
        Color fogged = new(1f, 1f, 1f, 1f);
        for (int y = 0; y < TextureSize; y++)
        {
            for (int x = 0; x < TextureSize; x++)
            {
                m_fogTexture.SetPixel(x, y, fogged);
            }
        }
        m_nameInput = new GameObject("PinName").AddComponent<TMP_InputField>();
        m_largeRoot = new GameObject("LargeMap");
        GameObject options = new("Options", m_largeRoot.transform);
        options.AddComponent<LayoutGroup>();
        m_publicPosition = AddCheckbox(options.transform, "Visible on map", nameof(OnTogglePublicPosition), OnTogglePublicPosition);
        AddCheckbox(options.transform, "Shared map", nameof(OnToggleSharedMapData), OnToggleSharedMapData).SetIsOnWithoutNotify(true);
        m_hasGenerated = true;
    }

    private static Toggle AddCheckbox(Transform parent, string label, string method, Action<bool> listener)
    {
        GameObject row = new(label, parent);
        Toggle toggle = row.AddComponent<Toggle>();
        toggle.onValueChanged.AddPersistentListener(method, value => listener(value));
        new GameObject("Label", row.transform).AddComponent<TMP_Text>().text = label;
        return toggle;
    }

    public void OnTogglePublicPosition(bool isOn) => ZNet.instance?.SetPublicReferencePosition(isOn);

    public void OnToggleSharedMapData(bool isOn) => m_sharedMapDataFade = isOn ? 1f : 0f;

    /// <summary>Map pixel of a world position, or -1 off the map.</summary>
    public int PixelIndex(Vector3 p)
    {
        int x = Mathf.RoundToInt(p.x / m_pixelSize + TextureSize / 2);
        int y = Mathf.RoundToInt(p.z / m_pixelSize + TextureSize / 2);
        return x < 0 || y < 0 || x >= TextureSize || y >= TextureSize ? -1 : y * TextureSize + x;
    }

    /// <summary>The player explores every pixel within radius metres of p: its bit is set and its red fog cleared.</summary>
    public void Explore(Vector3 p, float radius)
    {
        int r = (int)MathF.Ceiling(radius / m_pixelSize);
        int center = PixelIndex(p);
        if (center < 0)
        {
            return;
        }
        int cx = center % TextureSize, cy = center / TextureSize;
        for (int y = Math.Max(0, cy - r); y <= Math.Min(TextureSize - 1, cy + r); y++)
        {
            for (int x = Math.Max(0, cx - r); x <= Math.Min(TextureSize - 1, cx + r); x++)
            {
                float dx = (x - TextureSize / 2) * m_pixelSize - p.x, dz = (y - TextureSize / 2) * m_pixelSize - p.z;
                if (dx * dx + dz * dz > radius * radius)
                {
                    continue;
                }
                m_explored[y * TextureSize + x] = true;
                Color fog = m_fogTexture.GetPixel(x, y);
                fog.r = 0f;
                m_fogTexture.SetPixel(x, y, fog);
            }
        }
        m_fogTexture.Apply();
    }

    /// <summary>The fog texture's pixel at a world position.</summary>
    public Color FogAt(Vector3 p)
    {
        int index = PixelIndex(p);
        return index < 0 ? new Color(1f, 1f, 1f, 1f) : m_fogTexture.GetPixel(index % TextureSize, index / TextureSize);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsExplored(Vector3 worldPos)
    {
        int index = PixelIndex(worldPos);
        return index >= 0 && (m_explored[index] || m_exploredOthers[index]);
    }

    /// <summary>Forgets the cartography-table data: others' exploration and its green fog.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetSharedMapData()
    {
        m_exploredOthers.SetAll(false);
        for (int y = 0; y < TextureSize; y++)
        {
            for (int x = 0; x < TextureSize; x++)
            {
                Color fog = m_fogTexture.GetPixel(x, y);
                fog.g = 1f;
                m_fogTexture.SetPixel(x, y, fog);
            }
        }
        m_fogTexture.Apply();
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID, PlatformUserID author)
    {
        PinData pin = new()
        {
            m_name = name, m_type = type, m_pos = pos, m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_author = author,
        };
        m_pins.Add(pin);
        return pin;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemovePin(PinData pin)
    {
        m_pins.Remove(pin);
        if (m_namePin == pin)
        {
            m_namePin = null;
        }
    }

    /// <summary>The player's right-click: removes the closest pin within radius through RemovePin(pin), and tells whether it went.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemovePin(Vector3 pos, float radius)
    {
        PinData pin = GetClosestPin(pos, radius);
        if (pin == null)
        {
            return false;
        }
        RemovePin(pin);
        return !m_pins.Contains(pin);
    }

    private PinData GetClosestPin(Vector3 pos, float radius)
    {
        PinData closest = null;
        float best = radius;
        foreach (PinData pin in m_pins)
        {
            float distance = Utils.DistanceXZ(pos, pin.m_pos);
            if (distance <= best)
            {
                (closest, best) = (pin, distance);
            }
        }
        return closest;
    }

    private PinData GetClosestPinToCursor() => GetClosestPin(m_cursorPos, m_removeRadius);

    public IReadOnlyList<PinData> Pins => m_pins;

    /// <summary>A double-click at pos with an icon chosen: an unnamed pin of the local player, then the name popup.</summary>
    public void OnMapDblClick(Vector3 pos, PinType type)
    {
        m_cursorPos = pos;
        PinData pin = AddPin(pos, type, "", true, false, 0L, PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
        ShowPinNameInput(pin);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowPinNameInput(PinData pin)
    {
        m_namePin = pin;
        m_nameInput.text = "";
    }

    public bool IsNaming => m_namePin != null;

    /// <summary>A left-click on the map at pos; the mod's hook may take it over.</summary>
    public void LeftClick(Vector3 pos)
    {
        m_cursorPos = pos;
        OnMapLeftClick();
    }

    /// <summary>Crosses the pin under the cursor out or back; a greyed-out pin of another owner becomes the player's own.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapLeftClick()
    {
        PinData pin = GetClosestPinToCursor();
        if (pin == null)
        {
            return;
        }
        if (pin.m_ownerID != 0L)
        {
            pin.m_ownerID = 0L;
        }
        else
        {
            pin.m_checked = !pin.m_checked;
        }
    }

    /// <summary>Enter in the name popup names the pin and closes the popup; then the icons and the shared fade.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (m_namePin != null && ZInput.GetKeyDown(KeyCode.Return))
        {
            m_namePin.m_name = m_nameInput.text;
            m_namePin = null;
        }
        UpdatePins();
        m_mapSmallShader.SetFloat("_SharedFade", m_sharedMapDataFade);
        m_mapLargeShader.SetFloat("_SharedFade", m_sharedMapDataFade);
    }

    /// <summary>Each pin's icon: white, or grey for a pin of another owner.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePins()
    {
        foreach (PinData pin in m_pins)
        {
            pin.m_iconElement ??= new GameObject("Pin").AddComponent<Image>();
            pin.m_iconElement.color = pin.m_ownerID != 0L ? Color.grey : Color.white;
        }
    }

    public float SharedFade => m_mapLargeShader.GetFloat("_SharedFade");

    /// <summary>The profile's map data: explored bits and every saved pin.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public byte[] GetMapData() => WriteMapData();

    /// <summary>The map data written to a cartography table: explored bits and every saved pin.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public byte[] GetSharedMapData(byte[] oldMapData) => WriteMapData();

    private byte[] WriteMapData()
    {
        ZPackage pkg = new();
        byte[] bits = new byte[TextureSize * TextureSize / 8];
        m_explored.CopyTo(bits, 0);
        pkg.Write(TextureSize);
        pkg.Write(bits);
        List<PinData> saved = m_pins.FindAll(p => p.m_save);
        pkg.Write(saved.Count);
        foreach (PinData pin in saved)
        {
            pkg.Write(pin.m_name);
            pkg.Write(pin.m_pos);
            pkg.Write((int)pin.m_type);
            pkg.Write(pin.m_checked);
            pkg.Write(pin.m_author.ToString());
        }
        return pkg.GetArray();
    }
}
