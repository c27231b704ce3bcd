/*
 * Runs the client side of a shared-map protocol over the game's Minimap through a stage machine:
 * Tick sends a hello, Handle accepts the welcome, band snapshots and marker lists, and the
 * server's sync-done message makes it Live. While Live, Tick scans exploration into the _layer
 * bitset, removes nearby duplicate markers, polls check marks and flushes queued pixels and pin
 * operations in throttled batches. Received pixels are painted into the fog texture. Public
 * markers live as local pins tracked in _public, so removal, saving, tinting and the show/hide
 * checkbox treat them apart from ordinary pins. A placed pin is followed until its name popup
 * closes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Splatform;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace MELVINEX.SharedMap;

// <summary>
// Client side of the shared map: receives the server's explored layer and public markers, and sends
// local exploration and published markers back. While it's disabled the Minimap behaves exactly as before.
// </summary>
internal sealed class SharedMapClient
{
	/// <summary>
	/// Moves Waiting, HelloSent, Syncing, Live in that order; Disabled lasts for the rest of the
	/// session and is entered on a hello timeout or a version or map-size mismatch.
	/// </summary>
	private enum Stage
	{
		Waiting,
		HelloSent,
		Syncing,
		Live,
		Disabled
	}

	/// <summary>
	/// Intervals are seconds of Time.time. The hello timeout only applies in HelloSent, so a sync
	/// that has started never times out here.
	/// </summary>
	private const float HelloTimeout = 60f;
	private const float ScanInterval = 2f;
	private const float CheckPollInterval = 0.5f;
	// Runs longer than this within one band are written with a single GetPixels/SetPixels.
	private const int BlockApplyThreshold = 256;

	private readonly Minimap _minimap;

	public SharedMapClient(Minimap minimap) => _minimap = minimap;

	public Minimap Minimap => _minimap;

	// <summary>
	// The pin whose name popup is currently open.
	// </summary>
	internal static Minimap.PinData NamePin(Minimap minimap) => NamePinRef(minimap);

	private bool Live => _stage == Stage.Live;

	/// <summary>
	/// Harmony field references reach private Minimap state by name: the local and others' explored
	/// bitsets, the fog texture, the pin list, the pin being named and the generated flag.
	/// </summary>
	private static readonly AccessTools.FieldRef<Minimap, BitArray> ExploredRef = AccessTools.FieldRefAccess<Minimap, BitArray>("m_explored");
	private static readonly AccessTools.FieldRef<Minimap, BitArray> ExploredOthersRef = AccessTools.FieldRefAccess<Minimap, BitArray>("m_exploredOthers");
	private static readonly AccessTools.FieldRef<Minimap, Texture2D> FogRef = AccessTools.FieldRefAccess<Minimap, Texture2D>("m_fogTexture");
	private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> PinsRef = AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");
	private static readonly AccessTools.FieldRef<Minimap, Minimap.PinData> NamePinRef = AccessTools.FieldRefAccess<Minimap, Minimap.PinData>("m_namePin");
	private static readonly AccessTools.FieldRef<Minimap, bool> HasGeneratedRef = AccessTools.FieldRefAccess<Minimap, bool>("m_hasGenerated");

	/// <summary>
	/// Delegate bound to the private GetClosestPinToCursor method; it finds the marker a
	/// publish-click targets.
	/// </summary>
	private static readonly Func<Minimap, Minimap.PinData> ClosestPinToCursor =
		AccessTools.MethodDelegate<Func<Minimap, Minimap.PinData>>(AccessTools.Method(typeof(Minimap), "GetClosestPinToCursor"));

	/// <summary>
	/// Read and written only to drive the _SharedFade shader parameter in ApplySharedFade.
	/// </summary>
	private static readonly AccessTools.FieldRef<Minimap, float> SharedFadeRef = AccessTools.FieldRefAccess<Minimap, float>("m_sharedMapDataFade");
	private static readonly AccessTools.FieldRef<Minimap, Material> SmallShaderRef = AccessTools.FieldRefAccess<Minimap, Material>("m_mapSmallShader");
	private static readonly AccessTools.FieldRef<Minimap, Material> LargeShaderRef = AccessTools.FieldRefAccess<Minimap, Material>("m_mapLargeShader");

	/// <summary>
	/// Id assigned in the server's welcome; compared with a marker's OwnerId to decide deletion
	/// rights.
	/// </summary>
	private string _myId = "";
	private Stage _stage = Stage.Waiting;

	/// <summary>
	/// These four flags are set only from the welcome package and stay false until it arrives.
	/// </summary>
	private bool _shareExploration;
	private bool _sharePins;
	private bool _forcePublicPosition;
	private bool _isAdmin;

	private float _helloTime;
	private float _nextScan;
	private float _nextCheckPoll;
	private float _nextFlush;

	private bool _fadeForced;
	private float _nextDedupe;

	// Last marker added locally for our own account.
	private Minimap.PinData _lastPlaced;
	// Set while the user is removing a pin; lets the removal of a public pin through.
	internal bool UserRemoving;

	/// <summary>
	/// _layer is the shared layer as a bitset: 131072 ints of 32 bits give 4194304 pixels, one per
	/// cell of the 2048×2048 map. _scan and _scanOthers are reused buffers that the game's
	/// BitArrays are copied into on each scan.
	/// </summary>
	private readonly int[] _layer = new int[Protocol.Words];
	private readonly int[] _scan = new int[Protocol.Words];
	private readonly int[] _scanOthers = new int[Protocol.Words];
	/// <summary>
	/// Radius in world units for duplicate checks; 20 until the welcome supplies a value, and zero
	/// or less turns local dedupe off.
	/// </summary>
	private float _duplicateRadius = 20f;
	private bool _layerShown = true;
	private int _receivedPixels;
	/// <summary>
	/// An entry's Pin is null while the layer is hidden, and its Data always holds the last known
	/// state of the marker.
	/// </summary>
	private readonly Dictionary<PinKey, PublicPin> _public = new();
	private readonly List<int> _pendingExplored = new();
	private readonly List<PinOp> _pendingPins = new();
	/// <summary>
	/// Pin just placed by the player, tracked until its name popup closes; _placedPrivate records
	/// whether the private-marker key was held at placement.
	/// </summary>
	private Minimap.PinData _placedPin;
	private bool _placedPrivate;

	// Name typed into the popup for the pin being placed; reset when a pin is placed.
	private string _typedName = "";
	// Remembered per placement: the press takes effect a few frames later, after the popup is gone.
	private bool _nameCancelled;

	// Adding/removing local pins on a layer change shouldn't publish anything.
	private bool _internalRemove;
	private Toggle _showToggle;

	public void Tick()
	{
		if (_stage == Stage.Disabled || !HasGeneratedRef(_minimap) || Player.m_localPlayer == null) return;
		if (!ZNet.instance.IsServer())
		{
			ZNetPeer server = ZNet.instance.GetServerPeer();
			if (server == null || !server.IsReady()) return;
		}

		// Reapplied every tick so the player can't turn 'Visible on map' off; the checkbox is also
		// made non-interactive.
		if (_forcePublicPosition)
		{
			ZNet.instance.SetPublicReferencePosition(true);
			_minimap.m_publicPosition.isOn = true;
			_minimap.m_publicPosition.interactable = false;
		}

		// Runs in every stage, so a pin placed before sync completes still gets its typed name;
		// CanPublish then refuses publishing until Live.
		FinishPlacement();

		float now = Time.time;
		switch (_stage)
		{
			case Stage.Waiting:
				// 4194304 is 2048×2048, the only map size the fixed-size buffers and band
				// arithmetic support.
				if (ExploredRef(_minimap).Length != Protocol.Pixels)
				{
					Plugin.Log.LogWarning($"Minimap size is {ExploredRef(_minimap).Length} pixels, expected {Protocol.Pixels}; map sharing disabled.");
					_stage = Stage.Disabled;
					return;
				}
				_stage = Stage.HelloSent;
				_helloTime = now;
				ZPackage hello = new ZPackage();
				// The hello carries protocol version 2, the same value OnWelcome requires back.
				hello.Write(Protocol.Version);
				SendToServer(Protocol.Hello, hello);
				break;

			// HelloSent before the timeout falls out of the switch; Syncing does nothing here and
			// waits for Handle.
			case Stage.HelloSent when now - _helloTime > HelloTimeout:
				Plugin.Log.LogInfo("Server did not answer: it doesn't run MELVINEX SharedMap. Map sharing is off for this session.");
				_stage = Stage.Disabled;
				break;

			// Each task runs on its own timer: scanning every 2 s, dedupe every 1 s, check polling
			// every 0.5 s and flushing at the configured send interval.
			case Stage.Live:
				EnsureShowToggle();
				if (_layerShown != Plugin.ShowSharedMap.Value) SetLayerShown(Plugin.ShowSharedMap.Value);
				if (_shareExploration && now >= _nextScan)
				{
					_nextScan = now + ScanInterval;
					ScanExplored();
				}
				if (now >= _nextDedupe)
				{
					_nextDedupe = now + 1f;
					DedupeLocalPins();
				}
				if (_sharePins && now >= _nextCheckPoll)
				{
					_nextCheckPoll = now + CheckPollInterval;
					PollChecks();
				}
				if (now >= _nextFlush)
				{
					_nextFlush = now + Plugin.SendInterval.Value;
					Flush();
				}
				break;
		}
	}

	public void Handle(string method, ZPackage pkg)
	{
		// Packages are ignored until the hello is sent and after disabling. Exceptions are logged
		// per message, so one malformed package doesn't stop later ones.
		if (_stage == Stage.Disabled || _stage == Stage.Waiting) return;
		try
		{
			if (method == Protocol.Welcome)
			{
				OnWelcome(pkg);
			}
			else if (method == Protocol.Band)
			{
				OnBand(pkg);
			}
			else if (method == Protocol.PinList)
			{
				// The initial marker list and live ServerPins updates go through the same
				// ApplyPinOp path.
				foreach (PinOp op in Protocol.DecodePinOps(pkg)) ApplyPinOp(op);
				Plugin.Log.LogInfo($"Received {_public.Count} public marker(s).");
			}
			else if (method == Protocol.SyncDone)
			{
				// Live enables periodic scanning and flushing in Tick; until here the client only
				// receives.
				_stage = Stage.Live;
				Plugin.Log.LogInfo($"Shared map sync complete: {_receivedPixels} shared map pixel(s) received.");
			}
			else if (method == Protocol.ServerExplored)
			{
				AddToLayer(Protocol.DecodeIndices(pkg));
			}
			else if (method == Protocol.ServerPins)
			{
				foreach (PinOp op in Protocol.DecodePinOps(pkg)) ApplyPinOp(op);
			}
		}
		catch (Exception e)
		{
			Plugin.Log.LogError($"Error handling {method}: {e}");
		}
	}

	private void OnWelcome(ZPackage pkg)
	{
		// All fields are read before the size check, in the order the server writes them. The
		// duplicate radius is optional trailing data: if the read position has reached the package
		// end, the default of 20 is used.
		int version = pkg.ReadInt();
		if (version != Protocol.Version)
		{
			Plugin.Log.LogWarning($"Server runs MELVINEX SharedMap protocol v{version}, this client v{Protocol.Version}: map sharing disabled. Both need the same mod version.");
			_stage = Stage.Disabled;
			return;
		}

		int size = pkg.ReadInt();
		_shareExploration = pkg.ReadBool();
		_sharePins = pkg.ReadBool();
		_forcePublicPosition = pkg.ReadBool();
		_myId = pkg.ReadString();
		_isAdmin = pkg.ReadBool();
		_duplicateRadius = pkg.GetPos() < pkg.Size() ? pkg.ReadSingle() : 20f;

		if (size != Protocol.MapSize)
		{
			Plugin.Log.LogWarning($"Server map size {size}, expected {Protocol.MapSize}: map sharing disabled.");
			_stage = Stage.Disabled;
			return;
		}

		// Captured now so the band packages that follow are painted only when the layer is shown.
		_layerShown = Plugin.ShowSharedMap.Value;
		_stage = Stage.Syncing;
		Plugin.Log.LogInfo($"Server shares exploration: {_shareExploration}, markers: {_sharePins}, forces 'Visible on map': {_forcePublicPosition}. You: {_myId}{(_isAdmin ? " (admin)" : "")}. Receiving shared map...");
	}

	private void OnBand(ZPackage pkg)
	{
		// A band is 4096 ints (16384 bytes) covering 131072 pixels, that is 64 rows of 2048; band
		// 3 starts at word 12288 and pixel 393216. A band outside 0 to 31 or a wrong byte count is
		// dropped without a message.
		ZPackage inner = pkg.ReadCompressedPackage();
		int band = inner.ReadInt();
		byte[] bytes = inner.ReadByteArray();

		if (band < 0 || band >= Protocol.BandCount || bytes.Length != Protocol.BandWords * 4) return;
		// BlockCopy reinterprets the raw bytes as ints in the machine's byte order.
		int[] packed = new int[Protocol.BandWords];
		Buffer.BlockCopy(bytes, 0, packed, 0, bytes.Length);

		// Whole band at once: the common case when joining a long-running server.
		List<int> indices = new();
		int offset = band * Protocol.BandWords;
		for (int w = 0; w < packed.Length; w++)
		{
			// Zero words are skipped; Protocol.AddBits receives each non-zero word with its word
			// index.
			if (packed[w] != 0) Protocol.AddBits(packed[w], offset + w, indices);
		}
		AddToLayer(indices);
	}

	private void AddToLayer(List<int> indices)
	{
		// Only pixels not yet in _layer are counted and painted, so repeated or overlapping bands
		// never touch the texture twice. While the layer is hidden new pixels are still recorded
		// and appear later through PaintWholeLayer.
		List<int> fresh = new();
		foreach (int index in indices)
		{
			if (Protocol.IsSet(_layer, index)) continue;
			Protocol.Set(_layer, index);
			fresh.Add(index);
		}

		_receivedPixels += fresh.Count;

		if (_layerShown && fresh.Count > 0) PaintFog(fresh, shown: true);
	}

	// Sets or clears the shared fog channel for the given pixels, band by band.
	private void PaintFog(List<int> indices, bool shown)
	{
		// Showing writes green 0; hiding writes 1 except where m_exploredOthers is set, so pixels
		// the game already has from others stay as they were.
		BitArray others = ExploredOthersRef(_minimap);
		Texture2D fog = FogRef(_minimap);

		// Sorting groups indices by 64-row band (index / 131072), so each run below covers one
		// band. The caller's list is sorted in place.
		indices.Sort();

		int start = 0;
		while (start < indices.Count)
		{
			int band = indices[start] / Protocol.BandPixels;
			int end = start;
			while (end < indices.Count && indices[end] / Protocol.BandPixels == band) end++;

			// Large runs read and write the whole 2048×64 block once; 300 pixels in band 2 cost
			// one GetPixels at y 128 instead of 300 GetPixel/SetPixel pairs. GetPixels returns
			// rows bottom to top, left to right, so index - band*131072 is the position inside the
			// block.
			if (end - start > BlockApplyThreshold)
			{
				int y = band * Protocol.BandRows;
				Color[] pixels = fog.GetPixels(0, y, Protocol.MapSize, Protocol.BandRows);
				for (int i = start; i < end; i++)
				{
					int index = indices[i];
					ref Color color = ref pixels[index - band * Protocol.BandPixels];
					color.g = shown || others[index] ? 0f : 1f;
				}
				fog.SetPixels(0, y, Protocol.MapSize, Protocol.BandRows, pixels);
			}
			else
			{
				for (int i = start; i < end; i++)
				{
					int index = indices[i];
					// Index 4097 is column 1, row 2.
					int x = index % Protocol.MapSize;
					int y = index / Protocol.MapSize;
					Color color = fog.GetPixel(x, y);
					color.g = shown || others[index] ? 0f : 1f;
					fog.SetPixel(x, y, color);
				}
			}
			start = end;
		}

		// One Apply uploads the changes of all bands at the end.
		fog.Apply();
	}

	// <summary>
	// Repaints every pixel of the shared layer.
	// </summary>
	private void PaintWholeLayer(bool shown)
	{
		// Walks all 131072 words, handing each non-zero word and its word index to
		// Protocol.AddBits.
		List<int> indices = new();
		for (int word = 0; word < _layer.Length; word++)
		{
			if (_layer[word] != 0) Protocol.AddBits(_layer[word], word, indices);
		}
		if (indices.Count > 0) PaintFog(indices, shown);
	}

	private void SetLayerShown(bool shown)
	{
		// Every layer pixel is repainted, then public-marker pins are added or removed; entries
		// keep their Data so they can be re-added. Removals go through RemoveLocalPin, so
		// AllowRemove lets them through and nothing is sent to the server.
		_layerShown = shown;
		PaintWholeLayer(shown);

		// Public markers follow the layer; ordinary pins are untouched.
		foreach (PublicPin entry in _public.Values)
		{
			if (shown && entry.Pin == null) entry.Pin = AddLocalPin(entry.Data);
			else if (!shown && entry.Pin != null) { RemoveLocalPin(entry.Pin); entry.Pin = null; }
		}

		Plugin.Log.LogInfo(shown ? "Shared map shown." : "Shared map hidden.");
	}

	private void ApplyPinOp(PinOp op)
	{
		// Markers of types that aren't shared are ignored. Remove and Duplicate drop both the
		// local pin and the entry. Any other kind inserts or updates: a new key first drops a
		// saved local copy with that key, a changed name removes the pin so it is re-added, and
		// otherwise only the checked state is updated.
		if (!Protocol.IsSharedType((Minimap.PinType)op.Type)) return;

		PinKey key = op.Key;
		_public.TryGetValue(key, out PublicPin entry);

		if (op.Kind == PinOpKind.Remove || op.Kind == PinOpKind.Duplicate)
		{
			if (entry != null)
			{
				if (entry.Pin != null) RemoveLocalPin(entry.Pin);
				_public.Remove(key);
			}
			if (op.Kind == PinOpKind.Duplicate)
			{
				string what = string.IsNullOrEmpty(op.Name) ? "this icon" : $"\"{op.Name}\"";
				Message($"A public marker {what} with the same icon already exists nearby; yours was removed.");
			}
			return;
		}

		if (entry == null)
		{
			entry = new PublicPin();
			_public[key] = entry;
			RemoveLegacyCopy(key);
		}
		else if (entry.Pin != null && entry.Pin.m_name != op.Name)
		{
			// A renamed pin is re-added.
			RemoveLocalPin(entry.Pin);
			entry.Pin = null;
		}

		entry.Data = op;

		// While hidden only Data is kept; SetLayerShown adds the pin when the layer is shown
		// again.
		if (!_layerShown) return;

		if (entry.Pin == null) entry.Pin = AddLocalPin(op);
		else entry.Pin.m_checked = op.Checked;
	}

	// Removes a saved local copy of a pin that is now public.
	private void RemoveLegacyCopy(PinKey key)
	{
		// ToList, not ToArray: RemovePin() mutates the list this enumerates.
		foreach (Minimap.PinData pin in PinsRef(_minimap).ToList())
		{
			// Only saved pins are candidates, and a pin already held by a public entry for its key
			// is kept.
			if (!pin.m_save) continue;
			if (PinKey.Of(pin).Equals(key) && !IsPublic(pin)) RemoveLocalPin(pin);
		}
	}

	private Minimap.PinData AddLocalPin(PinOp op)
	{
		// An empty author becomes PlatformUserID.None. Public pins are added with owner 0 and save
		// set, which is why BeginExcludePublic has to keep them out of saves.
		PlatformUserID author = string.IsNullOrEmpty(op.Author) ? PlatformUserID.None : new PlatformUserID(op.Author);
		return _minimap.AddPin(op.Pos, (Minimap.PinType)op.Type, op.Name, save: true, op.Checked, 0L, author);
	}

	private void RemoveLocalPin(Minimap.PinData pin)
	{
		// The flag is cleared in finally so a throwing RemovePin can't leave AllowRemove letting
		// every later removal through.
		_internalRemove = true;
		try { _minimap.RemovePin(pin); }
		finally { _internalRemove = false; }
	}

	public void OnPinPlaced(Minimap.PinData pin)
	{
		// A second placement finishes the previous one before the request is forgotten.
		FinishPlacement(force: true);
		_placedPin = pin;
		// The private-marker key is read here, so it must be held when the pin is placed, not when
		// the name is confirmed.
		_placedPrivate = ZInput.GetKey(Plugin.PrivateMarkerKey.Value, true);
		_typedName = "";
		_nameCancelled = false;
	}

	/// <summary>
	/// Escape or gamepad B counts as cancelling the name popup.
	/// </summary>
	private static bool CancelPressed()
		=> ZInput.GetKeyDown(KeyCode.Escape, true) || ZInput.GetButton("JoyButtonB");

	// While the name popup is open for the placed pin, remember the typed text and whether it was cancelled.
	private void FinishPlacement(bool force = false)
	{
		Minimap.PinData pin = _placedPin;
		if (pin == null) return;

		// Once the popup is closed or shows another pin, or force is set, the placement is
		// consumed: the typed name is applied, which may replace the pin object, and the result
		// becomes _lastPlaced and is published unless it was placed privately.
		if (!force && NamePinRef(_minimap) is { } typing && ReferenceEquals(typing, pin))
		{
			_typedName = _minimap.m_nameInput.text ?? "";
			_nameCancelled |= CancelPressed();
			return;
		}

		_placedPin = null;
		pin = ApplyTypedName(pin, cancelled: _nameCancelled || CancelPressed());
		_lastPlaced = pin;
		if (!_placedPrivate && CanPublish(pin)) Publish(pin);
	}

	/// <summary>
	/// Requires Live, server pin sharing, the layer shown, and a saved pin of a shared type still
	/// in the map's pin list whose key isn't public yet; the last check stops the same marker being
	/// published twice.
	/// </summary>
	private bool CanPublish(Minimap.PinData pin)
		=> Live && _sharePins && _layerShown && pin.m_save && Protocol.IsSharedType(pin.m_type)
			&& PinsRef(_minimap).Contains(pin) && !_public.ContainsKey(PinKey.Of(pin));

	private void Publish(Minimap.PinData pin)
	{
		// The owner id is cleared and the entry recorded before any server answer, so the pin
		// counts as public at once. The author falls back to the local platform user when the pin
		// has none.
		pin.m_ownerID = 0L;

		PinOp op = new()
		{
			Kind = PinOpKind.Upsert,
			Type = (int)pin.m_type,
			Pos = pin.m_pos,
			Name = pin.m_name ?? "",
			Checked = pin.m_checked,
			Author = (pin.m_author.IsValid ? pin.m_author : PlatformManager.DistributionPlatform.LocalUser.PlatformUserID).ToString(),
			OwnerId = _myId,
			OwnerName = Game.instance?.GetPlayerProfile()?.GetName() ?? ""
		};

		_public[PinKey.Of(pin)] = new PublicPin { Data = op, Pin = pin };
		_pendingPins.Add(op);
	}

	// Publishes the marker under the cursor while the publish key is held.
	public bool OnMapLeftClick()
	{
		// Without the publish key the click is left to the game; true is returned in every case
		// except a successful publish.
		if (!ZInput.GetKey(Plugin.PublishMarkerKey.Value, true)) return true;

		Minimap.PinData pin = ClosestPinToCursor(_minimap);
		if (pin == null || IsPublic(pin)) return true;

		if (!CanPublish(pin))
		{
			// Only shared marker types get a message; other pins are refused without one.
			if (Live && Protocol.IsSharedType(pin.m_type))
				Message(!_layerShown ? "Turn on \"Server shared map\" to make markers public."
					: "This marker can't be made public.");
			return true;
		}

		Publish(pin);
		return false;
	}

	// '$', '<' and '>' are blanked so the name isn't read as a translation key or rich text.
	private Minimap.PinData ApplyTypedName(Minimap.PinData pin, bool cancelled)
	{
		// The name is applied only if not cancelled, the pin has no name yet, the blanked text
		// isn't blank and the pin is still on the map; typed "<b>Iron" becomes " b Iron". The pin
		// is replaced by a new one with the same fields, so callers must use the returned pin.
		string typed = (_typedName ?? "").Replace('$', ' ').Replace('<', ' ').Replace('>', ' ');

		if (cancelled || !string.IsNullOrEmpty(pin.m_name) || typed.Trim().Length == 0 || !PinsRef(_minimap).Contains(pin))
			return pin;

		RemoveLocalPin(pin);
		return _minimap.AddPin(pin.m_pos, pin.m_type, typed, pin.m_save, pin.m_checked, pin.m_ownerID, pin.m_author);
	}

	// Removes local markers that duplicate a nearby one with the same icon and name; public markers
	// are kept first, then unowned ones.
	private void DedupeLocalPins()
	{
		if (_duplicateRadius <= 0f) return;

		Minimap.PinData naming = NamePinRef(_minimap);
		List<Minimap.PinData> pins = PinsRef(_minimap);

		// Candidates are saved, shared-type pins other than the ones being named or placed.
		// Priority 0 is public, 1 is owner id 0, 2 is any other owner id.
		List<KeyValuePair<int, Minimap.PinData>> candidates = new();
		foreach (Minimap.PinData pin in pins)
		{
			if (!pin.m_save || ReferenceEquals(pin, naming) || ReferenceEquals(pin, _placedPin) || !Protocol.IsSharedType(pin.m_type)) continue;
			int priority = IsPublic(pin) ? 0 : pin.m_ownerID == 0L ? 1 : 2;
			candidates.Add(new KeyValuePair<int, Minimap.PinData>(priority, pin));
		}
		if (candidates.Count < 2) return;

		List<KeyValuePair<string, Minimap.PinData>> kept = new();
		int changes = 0;
		// OrderBy is stable, so within a priority the map's list order decides which copy
		// survives. A pin is a duplicate when a kept pin has the same type and normalized name
		// within the radius on the XZ plane; public pins are always kept. Two unnamed priority-2
		// pins of one type 15 apart with radius 20: the later one is removed.
		foreach (KeyValuePair<int, Minimap.PinData> entry in candidates.OrderBy(c => c.Key))
		{
			Minimap.PinData pin = entry.Value;
			string name = Protocol.NormalizeName(pin.m_name);
			bool duplicate = kept.Any(k => k.Value.m_type == pin.m_type && k.Key == name
				&& Utils.DistanceXZ(k.Value.m_pos, pin.m_pos) <= _duplicateRadius);
			if (!duplicate || entry.Key == 0)
			{
				kept.Add(new KeyValuePair<string, Minimap.PinData>(name, pin));
				continue;
			}

			RemoveLocalPin(pin);
			changes++;
			// Only the player's own latest placement gets a message; other removals are just
			// counted in the log.
			if (ReferenceEquals(pin, _lastPlaced))
			{
				_lastPlaced = null;
				string what = string.IsNullOrEmpty(pin.m_name) ? "this icon" : $"\"{pin.m_name}\"";
				Message($"A marker {what} with the same icon already exists nearby; yours was removed.");
			}
		}

		if (changes > 0) Plugin.Log.LogInfo($"Removed {changes} duplicate marker(s) from your map.");
	}

	private void PollChecks()
	{
		// Data is updated before queueing, so each change of a shown public pin's check mark is
		// sent once.
		foreach (PublicPin entry in _public.Values)
		{
			if (entry.Pin == null || entry.Pin.m_checked == entry.Data.Checked) continue;
			entry.Data.Checked = entry.Pin.m_checked;
			_pendingPins.Add(entry.Data.With(PinOpKind.Check));
		}
	}

	// Public markers can only be deleted by the user, and only by their owner or an admin.
	public bool AllowRemove(Minimap.PinData pin)
	{
		// Internal removals and non-public pins always pass. A public pin is refused unless
		// UserRemoving is set, and then only for its owner or an admin; an allowed removal drops
		// the entry and queues a Remove op.
		if (_internalRemove || !IsPublic(pin, out PinKey key, out PublicPin entry)) return true;
		if (!UserRemoving) return false;

		if (!CanDelete(entry.Data))
		{
			string owner = string.IsNullOrEmpty(entry.Data.OwnerName) ? "its owner" : entry.Data.OwnerName;
			Message($"Only {owner} or an admin can delete this marker.");
			return false;
		}

		_public.Remove(key);
		_pendingPins.Add(entry.Data.With(PinOpKind.Remove));
		return true;
	}

	/// <summary>
	/// An empty OwnerId never matches, so markers without an owner can only be deleted by an admin.
	/// </summary>
	private bool CanDelete(PinOp pin)
		=> _isAdmin || !string.IsNullOrEmpty(pin.OwnerId) && pin.OwnerId == _myId;

	private bool IsPublic(Minimap.PinData pin) => IsPublic(pin, out _, out _);

	private bool IsPublic(Minimap.PinData pin, out PinKey key, out PublicPin entry)
	{
		// A pin counts as public only if it is the exact object held by the entry for its key;
		// another local pin with the same key is not.
		key = PinKey.Of(pin);
		return _public.TryGetValue(key, out entry) && ReferenceEquals(entry.Pin, pin);
	}

	// <summary>
	// Keeps public pins out of the local save while it is written; EndExcludePublic restores them.
	// </summary>
	public List<Minimap.PinData> BeginExcludePublic()
	{
		// Only pins currently saved are flipped and returned, so EndExcludePublic restores exactly
		// those.
		List<Minimap.PinData> excluded = new();
		foreach (PublicPin entry in _public.Values)
		{
			if (entry.Pin == null || !entry.Pin.m_save) continue;
			entry.Pin.m_save = false;
			excluded.Add(entry.Pin);
		}
		return excluded;
	}

	public static void EndExcludePublic(List<Minimap.PinData> excluded)
	{
		if (excluded == null) return;
		foreach (Minimap.PinData pin in excluded) pin.m_save = true;
	}

	public void ApplySharedFade()
	{
		// While Live and shown, _SharedFade is forced to 1 on both map shaders. When that stops,
		// the game's own fade value is written back once, then _fadeForced turns off and later
		// calls leave the shaders alone.
		bool active = _stage == Stage.Live && _layerShown;
		if (!active && !_fadeForced) return;

		float fade = active ? 1f : SharedFadeRef(_minimap);
		SmallShaderRef(_minimap)?.SetFloat("_SharedFade", fade);
		LargeShaderRef(_minimap)?.SetFloat("_SharedFade", fade);
		_fadeForced = active;
	}

	// Repaints the shared layer after the game resets its shared map data.
	public void OnSharedMapDataReset()
	{
		// A hidden layer is repainted anyway when it is shown again.
		if (!Live || !_layerShown) return;
		PaintWholeLayer(shown: true);
	}

	public void TintPublicPins()
	{
		Color color = Plugin.PublicMarkerColor.Value;
		foreach (PublicPin entry in _public.Values)
		{
			Minimap.PinData pin = entry.Pin;
			if (pin?.m_iconElement != null) pin.m_iconElement.color = color;
		}
	}

	public bool IsInShownLayer(Vector3 worldPos)
	{
		if (!_layerShown) return false;
		// Pixels are counted from the map centre, 1024: world x 0 lands on column 1024, and each
		// m_pixelSize units moves one pixel. Positions outside 0 to 2047 count as not shown.
		int half = 1024;
		int x = Utils.RoundToInt(worldPos.x / _minimap.m_pixelSize + half);
		int y = Utils.RoundToInt(worldPos.z / _minimap.m_pixelSize + half);
		return x >= 0 && x < Protocol.MapSize && y >= 0 && y < Protocol.MapSize && Protocol.IsSet(_layer, y * Protocol.MapSize + x);
	}

	private void EnsureShowToggle()
	{
		// Once created, the toggle is only re-synced to the setting without firing its listener;
		// creation waits until the game's public-position checkbox exists.
		if (_showToggle != null || _minimap.m_publicPosition == null)
		{
			if (_showToggle != null && _showToggle.isOn != Plugin.ShowSharedMap.Value) _showToggle.SetIsOnWithoutNotify(Plugin.ShowSharedMap.Value);
			return;
		}

		Transform original = _minimap.m_publicPosition.transform;
		Transform anchor = FindCartographyControl();

		// Place the clone in the row next to the cartography control.
		Transform template = original;
		Transform otherSlot = anchor;
		if (anchor != null)
		{
			// The clone is taken from the common ancestor's child that contains the original, so
			// it lands in the same container as the cartography control's row.
			Transform parent = CommonAncestor(original, anchor);
			template = ChildOn(parent, original);
			otherSlot = ChildOn(parent, anchor);
		}

		GameObject clone = UnityEngine.Object.Instantiate(template.gameObject, template.parent);
		clone.name = "MELVINEXSharedMapToggle";

		// In a layout group the clone takes the cartography control's sibling index; otherwise it
		// steps one row past it, so template at y 0 and control at y 30 put the clone at y 60.
		if (otherSlot != null && template.parent.GetComponent<LayoutGroup>() != null) clone.transform.SetSiblingIndex(otherSlot.GetSiblingIndex());
		else if (otherSlot != null) clone.transform.position = otherSlot.position + (otherSlot.position - template.position);
		else
		{
			// No cartography control found: place it two rows up.
			RectTransform rt = (RectTransform)clone.transform;
			RectTransform src = (RectTransform)template;
			// Assumes a gap of 6 between rows: a row 30 high gives an upward offset of 72.
			rt.anchoredPosition = src.anchoredPosition + new Vector2(0f, 2f * (src.rect.height + 6f));
		}

		_showToggle = clone.GetComponentInChildren<Toggle>(true);
		// A fresh event drops the listeners copied from the public-position checkbox, so the clone
		// only changes the ShowSharedMap setting, which Tick then applies.
		_showToggle.onValueChanged = new Toggle.ToggleEvent();
		_showToggle.interactable = true;
		_showToggle.SetIsOnWithoutNotify(Plugin.ShowSharedMap.Value);
		_showToggle.onValueChanged.AddListener(value => Plugin.ShowSharedMap.Value = value);

		foreach (TMP_Text label in clone.GetComponentsInChildren<TMP_Text>(true)) label.text = "Server shared map";
	}

	private Transform FindCartographyControl()
	{
		foreach (Selectable selectable in _minimap.m_largeRoot.GetComponentsInChildren<Selectable>(true))
		{
			// Only persistent, serialized listeners are visible to this search; a handler added in
			// code wouldn't match.
			UnityEventBase evt = selectable is Button button ? button.onClick : (selectable as Toggle)?.onValueChanged;
			if (evt == null) continue;
			for (int i = 0; i < evt.GetPersistentEventCount(); i++)
				if (evt.GetPersistentMethodName(i) == "OnToggleSharedMapData") return selectable.transform;
		}

		// Not a hard requirement: the checkbox just won't be vertically aligned with "Shared map".
		Plugin.Log.LogWarning("Could not find the cartography 'Shared map' control; placing the Server shared map checkbox two rows up.");
		return null;
	}

	private static Transform CommonAncestor(Transform a, Transform b)
	{
		// Walks up from a until b lies under it; if none is found, a's root is returned.
		for (Transform t = a; t != null; t = t.parent)
		{
			if (b.IsChildOf(t)) return t;
		}
		return a.root;
	}

	private static Transform ChildOn(Transform ancestor, Transform descendant)
	{
		// Returns the direct child of ancestor that contains descendant, or the topmost transform
		// if ancestor isn't above it.
		Transform t = descendant;
		while (t.parent != null && t.parent != ancestor) t = t.parent;
		return t;
	}

	/// <summary>
	/// Does nothing when there is no local player.
	/// </summary>
	private static void Message(string text) => Player.m_localPlayer?.Message(MessageHud.MessageType.Center, text);

	private void ScanExplored()
	{
		// Both BitArrays are copied to ints so 32 pixels are compared per step. New bits go into
		// _layer at once, so each pixel is queued only once.
		ExploredRef(_minimap).CopyTo(_scan, 0);
		ExploredOthersRef(_minimap).CopyTo(_scanOthers, 0);

		for (int i = 0; i < _scan.Length; i++)
		{
			// Pixels explored locally or by others that aren't in the shared layer yet.
			int fresh = (_scan[i] | _scanOthers[i]) & ~_layer[i];
			if (fresh == 0) continue;

			_layer[i] |= fresh;
			Protocol.AddBits(fresh, i, _pendingExplored);
		}
	}

	private void Flush()
	{
		int budget = Plugin.MaxMessagesPerTick.Value;
		// Sends up to MaxMessagesPerTick messages, pin operations first, in batches from
		// Protocol.Take with limits 200 and 16384. Stops early when both queues are empty or the
		// send queue is too full; the rest waits for the next flush.
		while (budget > 0 && CanSendToServer())
		{
			if (_pendingPins.Count > 0)
			{
				SendToServer(Protocol.ClientPins, Protocol.EncodePinOps(Protocol.Take(_pendingPins, Protocol.MaxPinOpsPerMessage)));
			}
			else if (_pendingExplored.Count > 0)
			{
				List<int> chunk = Protocol.Take(_pendingExplored, Protocol.MaxIndicesPerMessage);
				chunk.Sort(); // writes the server's bitmap in order
				SendToServer(Protocol.ClientExplored, Protocol.EncodeIndices(chunk));
			}
			else return;
			budget--;
		}
	}

	private static bool CanSendToServer()
	{
		// The host delivers in process and is never throttled.
		if (ZNet.instance.IsServer()) return true;
		ZNetPeer peer = ZNet.instance.GetServerPeer();
		return peer != null && peer.IsReady() && peer.m_socket.GetSendQueueSize() < Plugin.MaxSendQueueBytes.Value;
	}

	// A host handles its own messages in process, reading the package from position 0.
	private static void SendToServer(string method, ZPackage pkg)
	{
		if (ZNet.instance.IsServer())
		{
			pkg.SetPos(0);
			Plugin.Server?.Handle(ZNet.GetUID(), method, pkg);
		}
		else
		{
			ZNet.instance.GetServerPeer()?.m_rpc.Invoke(method, pkg);
		}
	}

	/// <summary>
	/// Data is the last known marker state used for sending; Pin is the map pin, or null while the
	/// layer is hidden.
	/// </summary>
	private sealed class PublicPin
	{
		public PinOp Data;
		public Minimap.PinData Pin;
	}
}
