/*
 * Keeps a live model of the survey pins near the player, rebuilt from their network objects by
 * Scan, and drives the whole survey gesture from Tick. That gesture covers aiming at a pin,
 * selecting and linking with the use key, placing pins through PlaceRule and Spawn, wheel
 * adjustments, and the armed double tap that applies or destroys. Pins, ById, Selected, head and
 * pending are static state shared by all of these, and every change to links or roots goes through
 * Link, Unlink and Save to reach a pin's zdo. Applying builds a Shape through ShapeFor, reshapes
 * the terrain and records undo, then Reseat stands the pins on the new ground. PreviewShape and
 * Draw reuse the same pin data, and each caches its result behind a hash signature.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace SecondHoe;

// The survey pins. A pin is a placed torch that marks a corner of an area
// or a point of a road; the pins of one survey share the id of its first pin
// as their root. Each pin keeps its id, root, flags, height, slope, rotation,
// radius and links in its zdo, so the pins outlive a relog. The shape built
// from a survey's pins is applied to the terrain with a double tap.
internal static class Survey
{
    /// <summary>
    /// Keys under which each pin's fields live in its zdo. Save writes all of them and Scan reads
    /// them back, so renaming one strands the values already stored. A nonzero value under IdKey is
    /// what makes a piece count as a pin in IsPin, Scan and Heal.
    /// </summary>
    const string IdKey = "2ndHoe_pin";
    const string RootKey = "2ndHoe_pinroot";
    const string RoadKey = "2ndHoe_pinroad";
    const string LinksKey = "2ndHoe_pinlinks";
    const string HeightKey = "2ndHoe_pinh";
    const string MidKey = "2ndHoe_pinmid";
    const string SlopeKey = "2ndHoe_pinslope";
    const string RotKey = "2ndHoe_pinrot";
    const string RadiusKey = "2ndHoe_pinr";

    // What a pin renders as.
    internal const string PinPrefab = "piece_groundtorch_wood";

    /// <summary>
    /// Minimum seconds between unforced rescans from Tick. Place, DestroyNear and PutBack pass now:
    /// true, or set nextScan to 0, to skip this wait.
    /// </summary>
    const float ScanTime = 0.25f;
    /// <summary>
    /// These bound AimedPin. A pin point must lie between 0.5 m and 60 m ahead along the camera's
    /// forward, and its scaled sideways distance from the ray must be below 0.8 to win.
    /// </summary>
    const float AimReach = 60f;
    const float AimTolerance = 0.8f;
    const float AreaDisc = 1f;
    /// <summary>
    /// Adjust clamps slope to ±60 degrees and radius to 0.5..15 m for road pins or 0..15 m for area
    /// pins. MaxRadius also sets how the aim tolerance widens with distance in AimedPin.
    /// </summary>
    const float MaxSlope = 60f;
    const float MinRadius = 0.5f;
    const float MaxRadius = 15f;

    /// <summary>
    /// Null when no pin is aimed. It is cleared whenever the mode is off, a pin is removed or pins
    /// are destroyed.
    /// </summary>
    internal static Pin Aimed { get; private set; }

    // Every pin near the player, scanned:
    internal static readonly List<Pin> Pins = new();
    /// <summary>
    /// ById indexes Pins by id. Scan clears and refills both together, and Spawn, RemoveAimed and
    /// DestroyNear keep them in step. A link to an id absent from ById is treated as dead by
    /// PruneDead and as a candidate loss by Heal.
    /// </summary>
    static readonly Dictionary<long, Pin> ById = new();
    /// <summary>
    /// Shared buffer for Piece.GetAllPiecesInRadius in both Scan and Heal. Heal clears and refills
    /// it, so it is only valid right after the call that filled it.
    /// </summary>
    static readonly List<Piece> Scratch = new();
    /// <summary>
    /// Holds up to two pin ids picked with the use key. One id means the next click places from
    /// that pin; two mean it inserts between them.
    /// </summary>
    internal static readonly List<long> Selected = new();
    /// <summary>
    /// Time when an unforced Scan may run next; setting it to 0 makes the next Tick rescan.
    /// </summary>
    static float nextScan;
    /// <summary>
    /// Time of the next Fuel pass, so torches are checked at most once a second.
    /// </summary>
    static float nextFuel;
    static readonly System.Random Rng = new();
    /// <summary>
    /// The reason text shown when PreviewShape can't build a shape. It is empty when a shape exists
    /// or no survey is in focus.
    /// </summary>
    internal static string PreviewNote { get; private set; } = "";

    /// <summary>
    /// Colours used by Draw. SelectedColor takes precedence over AimColor, which takes precedence
    /// over the road, mid and area colours; the fill uses the same colour at FillAlpha.
    /// </summary>
    static readonly Color AreaColor = new(0.4f, 0.9f, 1f, 0.9f);
    static readonly Color RoadColor = new(1f, 0.75f, 0.3f, 0.9f);
    static readonly Color SelectedColor = new(0.35f, 1f, 0.35f, 1f);
    static readonly Color MidColor = new(0.75f, 0.75f, 1f, 0.9f);
    static readonly Color AimColor = new(1f, 1f, 0.3f, 1f);
    static readonly Color LinkColor = new(1f, 1f, 1f, 0.8f);
    static readonly Color PoleColor = new(1f, 1f, 1f, 0.45f);

    // ----- Chains and mode on/off -------------------------------------------

    static long head;             // last pin of the current chain (0 = none)
    /// <summary>
    /// Records whether the mode was active on the previous Tick. Entering the mode then forces a
    /// scan and shows a message once, and leaving runs Leave once.
    /// </summary>
    static bool wasOn;
    /// <summary>
    /// Earliest time the scroll wheel may adjust again, which spaces steps 0.08 s apart.
    /// </summary>
    static float wheelReady;

    /// <summary>
    /// Seconds a first tap of the apply or destroy key stays armed.
    /// </summary>
    const float DoubleTap = 10f;

    // The double tap: the first press of the action key arms, a second one
    // inside the window applies.
    internal enum Pending { None, Apply, Destroy }
    /// <summary>
    /// The armed action and its deadline. Tick drops the action with a message once Time.time
    /// passes pendingUntil.
    /// </summary>
    static Pending pending = Pending.None;
    static float pendingUntil;

    /// <summary>
    /// ghost is the inert preview copy built by EnsureGhost. cachedShape and cachedSig memoize
    /// PreviewShape, and drawSig memoizes Draw's meshes.
    /// </summary>
    static GameObject ghost;
    static Shape cachedShape;
    static int cachedSig;
    const float FillAlpha = 0.35f;
    static int drawSig;

    internal static Pending Waiting => pending;

    /// <summary>
    /// Floored at 0 so a lapsed window never reads as negative seconds in the hint.
    /// </summary>
    internal static float WaitLeft => Mathf.Max(0f, pendingUntil - Time.time);

    /// <summary>
    /// Offset from the pin prefab's lowest collider point up to its origin, measured once by
    /// EnsureGhost. A pin's Pos is its ground point plus Lift, and Pin.Base subtracts Lift again.
    /// </summary>
    internal static Vector3 Lift { get; private set; }

    /// <summary>
    /// Survey mode is live only with the survey brush and a shaping tool other than None or
    /// Restore.
    /// </summary>
    internal static bool Applies(Tool tool) =>
        Plugin.Brush.Value == BrushShape.Survey && tool != Tool.None && tool != Tool.Restore;

    internal static bool On(Player player) => player && Shape.Engaged(player) && Applies(Shape.Tool(player));

    /// <summary>
    /// Path and Pave work on road pins and every other tool works on area pins. Find, CountNear and
    /// AimedPin filter by this, so the two kinds never mix.
    /// </summary>
    static bool RoadTool(Tool tool) => tool is Tool.Path or Tool.Pave;

    internal static bool IsPin(GameObject go)
    {
        // The pin id can sit on a parent of the hit collider, so the network view is looked up
        // upward from the object.
        ZNetView view = go ? go.GetComponentInParent<ZNetView>() : null;
        return view && view.IsValid() && view.GetZDO().GetLong(IdKey, 0) != 0;
    }

    // Runs every frame while pins are current. Returns true while it holds the
    // gesture - the hoe skips its own aim then.
    internal static bool Tick(Player player)
    {
        // While the mode is off, the preview ghost is hidden and nothing is aimed on every frame.
        // The chain, selection and armed tap are cleared only on the first frame after leaving.
        if (!On(player))
        {
            if (wasOn)
            {
                Leave();
            }

            wasOn = false;
            Aimed = null;
            Ghost(null, false);
            return false;
        }

        if (!wasOn)
        {
            // First frame in the mode: a forced scan makes the message count the pins in range for
            // the current tool kind.
            wasOn = true;
            Scan(player, now: true);
            Tool now = Shape.Tool(player);
            int count = CountNear(player, RoadTool(now));
            player.Message(MessageHud.MessageType.TopLeft, count == 0
                ? "2ndHoe survey: click to place the first pin"
                : string.Format("2ndHoe survey: {0} pin(s) in range, E on one to link from it", count));
        }
        else
        {
            Scan(player, now: false);
        }

        Tool tool = Shape.Tool(player);
        bool road = RoadTool(tool);

        // Fuel runs at most once a second because it can claim ownership and write zdos.
        if (Time.time >= nextFuel)
        {
            nextFuel = Time.time + 1f;
            Fuel(road);
        }

        Aimed = AimedPin(road);

        // The hoe's own placement marker gives the ground point. The pin ghost shows there only
        // while no pin is aimed and the build menu is closed.
        GameObject marker = Shape.Ghost(player);
        Vector3? at = marker ? OnGround(marker.transform.position) : null;
        Ghost(at, Aimed == null && marker && !Hud.IsPieceSelectionVisible());

        // Select or link: the normal use key on an aimed pin.
        if (Aimed != null && ZInput.GetButtonDown("Use"))
        {
            Select(player, Aimed, road);
        }

        if (!Hud.IsPieceSelectionVisible())
        {
            // Both tap keys are ignored while the build menu is open. Pressing the key other than
            // the armed one re-arms that key instead of acting.
            if (Plugin.ApplyKey.Value.IsDown())
            {
                Tap(player, Pending.Apply, tool, road);
            }
            if (Plugin.DestroyPinsKey.Value.IsDown())
            {
                Tap(player, Pending.Destroy, tool, road);
            }
        }

        // An armed tap that outlives DoubleTap seconds is dropped, so a late second press arms
        // again instead of acting.
        if (pending != Pending.None && Time.time > pendingUntil)
        {
            player.Message(MessageHud.MessageType.TopLeft,
                pending == Pending.Apply ? "2ndHoe survey: apply cancelled (timed out)"
                : "2ndHoe survey: destroy pins cancelled (timed out)");
            pending = Pending.None;
        }

        // With no aimed pin the hoe keeps its normal aim. With one, the wheel is taken here and
        // true tells the caller to skip its own handling.
        if (Aimed == null || Hud.IsPieceSelectionVisible())
        {
            return false;
        }

        // Height, slope, radius and rotation act on the aimed pin.
        float scroll = Input.GetAxis("Mouse ScrollWheel");
        // Only the sign of the wheel is used: one step per 0.08 s, whatever the scroll amount.
        if (Mathf.Abs(scroll) > 0.001f && Time.time >= wheelReady)
        {
            wheelReady = Time.time + 0.08f;
            Adjust(Aimed, scroll > 0f ? 1 : -1);
        }

        return true;
    }

    static void Leave()
    {
        head = 0;
        pending = Pending.None;
        Selected.Clear();
    }

    // ----- Place / remove ----------------------------------------------------

    internal static void RemoveAimed(Player player)
    {
        Pin pin = Aimed;
        if (pin == null)
        {
            return;
        }

        // Neighbours are gathered first because Unlink edits each neighbour's list. Both sides are
        // then detached, so no link points at the destroyed id.
        List<Pin> neighbours = new();
        foreach (long link in pin.Links)
        {
            if (ById.TryGetValue(link, out Pin p))
            {
                neighbours.Add(p);
            }
        }

        foreach (Pin neighbour in neighbours)
        {
            Unlink(neighbour, pin.Id);
        }

        // A mid-field pin is no corner: the two outline neighbours it was
        // between still need each other.
        List<Pin> outline = pin.Road || pin.Mid ? neighbours : neighbours.FindAll(p => !p.Mid);
        // Exactly two outline neighbours means the pin sat within a chain or loop, so they are
        // joined to keep it whole. For example, removing B from A-B-C links A and C. With one
        // neighbour, or three or more, nothing is bridged.
        if (outline.Count == 2)
        {
            Link(outline[0], outline[1].Id);
            Link(outline[1], outline[0].Id);
        }

        // Removing a survey's root would leave its members pointing at a gone id. The root
        // therefore passes to the member flat-nearest the removed pin, and every member is saved
        // with it.
        if (pin.Root == pin.Id)
        {
            Pin nearest = null;
            foreach (Pin other in Pins)
            {
                if (other != pin && other.Root == pin.Id && (nearest == null || Flat(other.Pos, pin.Pos) < Flat(nearest.Pos, pin.Pos)))
                {
                    nearest = other;
                }
            }

            if (nearest != null)
            {
                foreach (Pin other in Pins)
                {
                    if (other != pin && other.Root == pin.Id)
                    {
                        other.Root = nearest.Id;
                        Save(other);
                    }
                }
            }
        }

        if (head == pin.Id)
        {
            // If the chain head is removed, chaining continues from the first neighbour, or stops
            // when there was none.
            head = neighbours.Count > 0 ? neighbours[0].Id : 0;
        }

        Selected.Remove(pin.Id);
        // Pieces with a WearNTear are removed through it; others are destroyed after claiming
        // their network view. Pins and ById are updated at once so later code in the same frame
        // doesn't see the dead pin.
        WearNTear wearNTear = pin.View.GetComponent<WearNTear>();
        if (wearNTear)
        {
            wearNTear.Remove(true);
        }
        else
        {
            pin.View.ClaimOwnership();
            ZNetScene.instance.Destroy(pin.View.gameObject);
        }

        Pins.Remove(pin);
        ById.Remove(pin.Id);
        Aimed = null;
        player.Message(MessageHud.MessageType.TopLeft, "2ndHoe survey: pin removed");
    }

    internal static void Place(Player player, Vector3 pos)
    {
        pos = OnGround(pos);
        Scan(player, now: true); // need the latest map for the chain logic

        bool road = RoadTool(Shape.Tool(player));
        // PlaceRule decides, from the selection and the chain, which pins the new one joins and
        // whether placing is allowed. A non-null result is the refusal shown to the player.
        string result = PlaceRule(player, pos, road, out Pin from, out Pin to, out long root, out bool closes, out bool mid);
        if (result != null)
        {
            player.Message(MessageHud.MessageType.Center, result);
            return;
        }

        // Dead link ids are pruned from the anchor pins before linking, so the stored links and
        // later link counts are current.
        if (from != null)
        {
            PruneDead(from);
        }

        if (to != null)
        {
            PruneDead(to);
        }

        Pin pin = Spawn(player, pos, road, root, mid);
        if (pin == null)
        {
            player.Message(MessageHud.MessageType.Center, "2ndHoe survey: can't place a pin here");
            return;
        }

        // With two selected pins the new pin is inserted between them, replacing their direct link
        // with two links through it.
        if (from != null && to != null)
        {
            Unlink(from, to.Id);
            Unlink(to, from.Id);
            Link(from, pin.Id);
            Link(pin, from.Id);
            Link(to, pin.Id);
            Link(pin, to.Id);
        }
        else if (from != null)
        {
            Link(from, pin.Id);
            Link(pin, from.Id);
            // the third pin of an area closes its loop
            if (closes)
            {
                // closes is true only when the survey had exactly two pins. So this loop links the
                // new third pin to the one pin other than from, forming a triangle.
                foreach (Pin other in Pins)
                {
                    if (other != from && other != pin && other.Root == root)
                    {
                        Link(other, pin.Id);
                        Link(pin, other.Id);
                    }
                }
            }
        }

        // Saved last so the links added above are written along with the pin's fields. head moves
        // to the new pin so the next click chains on from it.
        Save(pin);
        head = pin.Id;
        Selected.Clear();
        int count = CountRoot(pin.Root);
        player.Message(MessageHud.MessageType.TopLeft, mid
            ? string.Format("2ndHoe survey: mid-field pin placed ({0} pins); click for another, E on a pin to link to it", count)
            : string.Format("2ndHoe survey: pin {0} placed", count));
    }

    /// <summary>
    /// Returns null to allow placing, or a message to refuse. from and to are the anchor pins, both
    /// null for a fresh survey; root is the survey to join. closes marks an area's third pin, and
    /// mid marks a pin placed inside an area of three or more pins.
    /// </summary>
    static string PlaceRule(Player player, Vector3 pos, bool road, out Pin from, out Pin to, out long root, out bool closes, out bool mid)
    {
        from = to = null;
        root = 0;
        closes = false;
        mid = false;

        if (Selected.Count == 2)
        {
            // A pair in Selected is only ever built by Select as an insert pair. Both pins must
            // still exist and be of this tool's kind.
            from = Find(Selected[0], road);
            to = Find(Selected[1], road);
            if (from == null || to == null)
            {
                Selected.Clear();
                return "2ndHoe survey: the selected pins are gone, select again with E";
            }
        }
        else if (Selected.Count == 1)
        {
            from = Find(Selected[0], road);
            if (from == null)
            {
                Selected.Clear();
                return "2ndHoe survey: the selected pin is gone, select again with E";
            }
            // Once an area has three pins its outline counts as closed, so a single selected pin
            // can only add a mid-field pin clicked inside the outline. An outline pin with fewer
            // than two outline links is refused here, and the player is pointed to a neighbour
            // pair instead.
            if (!road && CountRoot(from.Root) >= 3)
            {
                if ((!from.Mid && OutlineLinks(from) < 2) || !InsideOutline(from.Root, pos))
                {
                    return "2ndHoe survey: click inside the area for a mid-field pin, or E on a neighbouring pin to place one between them";
                }
                mid = true;
            }
        }
        else
        {
            Pin chained = head != 0 ? Find(head, road) : null;
            if (chained != null)
            {
                from = chained;
                // With nothing selected, the chain head is the anchor. In an area of three or more
                // pins it continues only from a mid-field head with a click inside, so mid-field
                // pins can be strung one after another.
                if (!road && CountRoot(chained.Root) >= 3)
                {
                    if (!chained.Mid || !InsideOutline(chained.Root, pos))
                    {
                        return "2ndHoe survey: select two neighbouring pins with E to place a pin between them";
                    }
                    mid = true;
                }
            }
            else if (CountNear(player, road) > 0)
            {
                return "2ndHoe survey: select a pin with E to link from";
            }
        }

        if (from == null)
        {
            return null;
        }

        root = from.Root;
        if (!road && to == null)
        {
            // The survey has two pins, so the new one is its third and Place links it to both.
            closes = CountRoot(root) == 2;
        }

        int max = road ? Plugin.MaxRoadPins.Value : Plugin.MaxAreaPins.Value;
        // The check runs before the pin is added, so a survey can reach exactly max pins. With max
        // 10, the tenth pin is placed and the eleventh is refused.
        if (CountRoot(root) >= max)
        {
            return string.Format("2ndHoe survey: this survey already has {0} pins ([Survey] max pins)", max);
        }

        // Distance is measured flat from the survey's root pin, not from the anchor, so no pin
        // lands farther than Range from where the survey began.
        if (ById.TryGetValue(root, out Pin first) && Flat(first.Pos, pos) > Plugin.Range.Value)
        {
            return string.Format("2ndHoe survey: too far from the first pin (range {0:0} m)", Plugin.Range.Value);
        }

        return null;
    }

    static Pin Spawn(Player player, Vector3 pos, bool road, long root, bool mid = false)
    {
        // No-build locations and ward areas the player can't access refuse the pin; null makes
        // Place report it.
        if (Location.IsInsideNoBuildLocation(pos) || !PrivateArea.CheckAccess(pos, 0f, true, false))
        {
            return null;
        }

        GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(PinPrefab) : null;
        if (!prefab)
        {
            return null;
        }

        // Lift must be known before Instantiate, because the prefab is raised by it so that its
        // lowest collider point lands on pos.
        EnsureGhost(); // measures Lift
        GameObject instance = UnityEngine.Object.Instantiate(prefab, pos + Lift, Quaternion.identity);

        Piece piece = instance.GetComponent<Piece>();
        if (piece)
        {
            // The creator is set as for a hand-placed piece, and the place effect plays at the
            // ground point.
            piece.SetCreator(player.GetPlayerID(), Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
            piece.m_placeEffect.Create(pos, Quaternion.identity, instance.transform);
        }

        instance.GetComponent<WearNTear>()?.OnPlaced();
        // A pin whose network view did not come up valid is not tracked.
        ZNetView view = instance.GetComponent<ZNetView>();
        if (!view || !view.IsValid())
        {
            return null;
        }

        long id = NewId();
        // A new pin starts at ground height, with no slope and auto rotation (Rot -1). A road pin
        // takes half the configured Width as its radius, clamped to 0.5..15, so Width 4 gives 2;
        // an area pin starts at 0. Root is the pin's own id when it starts a survey.
        Pin pin = new()
        {
            Id = id,
            Root = root == 0 ? id : root,
            Road = road,
            Mid = mid,
            View = view,
            Pos = pos + Lift,
            Height = pos.y,
            Slope = 0f,
            Rot = -1f,
            Radius = road ? Mathf.Clamp(Plugin.Width.Value * 0.5f, MinRadius, MaxRadius) : 0f
        };
        // Every pin zdo gets the 2ndHoe_freetrim flag, both here and in Restand.
        view.GetZDO().Set(Trim.FreeTag, true);
        // Added to Pins and ById at once, so links made later in the same Place call resolve it
        // before the next Scan.
        Pins.Add(pin);
        ById[id] = pin;
        return pin;
    }

    static long NewId()
    {
        long id;
        do
        {
            // Combines two random draws into one long, one shifted up 31 bits, and XORs in the
            // current UTC ticks. It rerolls on 0, since 0 means no pin, and on an id already held
            // by a scanned pin.
            id = ((long)Rng.Next() << 31) ^ Rng.Next() ^ DateTime.UtcNow.Ticks;
        }
        while (id == 0 || ById.ContainsKey(id));
        return id;
    }

    static void Tap(Player player, Pending what, Tool tool, bool road)
    {
        // The first press of a key arms it for DoubleTap seconds. A second press of the same key
        // while still armed disarms it and acts.
        if (pending != what)
        {
            pending = what;
            pendingUntil = Time.time + DoubleTap;
            player.Message(MessageHud.MessageType.TopLeft, what == Pending.Apply
                ? string.Format("2ndHoe survey: press {0} again within {1:0} s to apply", HoeWindow.KeyName(Plugin.ApplyKey.Value), DoubleTap)
                : string.Format("2ndHoe survey: press {0} again within {1:0} s to destroy this mode's pins within {2:0} m", HoeWindow.KeyName(Plugin.DestroyPinsKey.Value), DoubleTap, Plugin.Range.Value));
            return;
        }

        pending = Pending.None;
        if (what == Pending.Apply)
        {
            // Apply targets the survey FocusRoot picks, the same one the preview shows.
            long root = FocusRoot(player, road);
            if (root == 0)
            {
                player.Message(MessageHud.MessageType.Center, "2ndHoe survey: no survey here to apply");
                return;
            }
            Apply(player, root, tool);
            return;
        }

        DestroyNear(player, road);
    }

    static void DestroyNear(Player player, bool road)
    {
        // Iterates over a copy because Pins is edited inside the loop. Only pins of the current
        // kind within Range, measured flat, are destroyed.
        Scan(player, now: true);
        int count = 0;
        foreach (Pin pin in new List<Pin>(Pins))
        {
            if (pin.Road != road || !pin.View || Flat(pin.Pos, player.transform.position) > Plugin.Range.Value)
            {
                continue;
            }

            WearNTear wearNTear = pin.View.GetComponent<WearNTear>();
            if (wearNTear)
            {
                wearNTear.Remove(true);
            }
            else
            {
                pin.View.ClaimOwnership();
                ZNetScene.instance.Destroy(pin.View.gameObject);
            }

            Pins.Remove(pin);
            ById.Remove(pin.Id);
            count++;
        }

        // Afterwards the chain, selection and aim are reset, and nextScan 0 forces a fresh scan on
        // the next Tick.
        head = 0;
        Selected.Clear();
        Aimed = null;
        nextScan = 0f;
        player.Message(MessageHud.MessageType.TopLeft, string.Format("2ndHoe survey: {0} pin(s) destroyed", count));
    }

    static void PruneDead(Pin pin)
    {
        // Drops links whose ids are not in ById, meaning pins not found by the last scan. The pin
        // is saved only when something was removed.
        if (pin.Links.RemoveAll(id => !ById.ContainsKey(id)) > 0)
        {
            Save(pin);
        }
    }

    /// <summary>
    /// Counts live links that belong to the outline. For area pins, links to mid-field pins are
    /// skipped; for road pins every live link counts. A result below 2 marks an open end.
    /// </summary>
    static int OutlineLinks(Pin pin)
    {
        int count = 0;
        foreach (long link in pin.Links)
        {
            if (ById.TryGetValue(link, out Pin other) && (pin.Road || !other.Mid))
            {
                count++;
            }
        }
        return count;
    }

    // Walks the survey's outline loop and tests the point against it.
    static bool InsideOutline(long root, Vector3 pos)
    {
        // Only the survey's area outline pins form the ring; with fewer than three there is no
        // polygon.
        List<Pin> ring = new();
        foreach (Pin pin in Pins)
        {
            if (pin.Root == root && !pin.Road && !pin.Mid)
            {
                ring.Add(pin);
            }
        }
        if (ring.Count < 3)
        {
            return false;
        }

        // Walks from one ring pin along non-mid links, never stepping straight back, collecting
        // flat positions. It stops on a dead end, on returning to the start, or after more steps
        // than there are ring pins. A broken or branching outline therefore gives false instead of
        // looping.
        Pin start = ring[0];
        Pin previous = null;
        Pin current = start;
        List<Vector2> outline = new();
        do
        {
            outline.Add(new Vector2(current.Pos.x, current.Pos.z));
            Pin next = null;
            foreach (long link in current.Links)
            {
                if (ById.TryGetValue(link, out Pin neighbour) && !neighbour.Mid && neighbour != previous && neighbour.Root == root)
                {
                    next = neighbour;
                    break;
                }
            }
            previous = current;
            current = next;
        }
        while (current != null && current != start && outline.Count <= ring.Count);

        if (current != start)
        {
            return false;
        }

        // Even-odd ray test on the x,z polygon, where each Vector2's y holds z. It counts edges
        // crossed by a ray from pos toward +x. For the square (0,0),(4,0),(4,4),(0,4) and pos
        // (2,2), only the edge at x=4 counts, so inside is true.
        bool inside = false;
        for (int i = 0, j = outline.Count - 1; i < outline.Count; j = i++)
        {
            if ((outline[i].y > pos.z) != (outline[j].y > pos.z)
                && pos.x < (outline[j].x - outline[i].x) * (pos.z - outline[i].y) / (outline[j].y - outline[i].y) + outline[i].x)
            {
                inside = !inside;
            }
        }
        return inside;
    }

    // ----- Selection and chains ----------------------------------------------

    static void Select(Player player, Pin pin, bool road)
    {
        // E on an already selected pin deselects it.
        if (Selected.Contains(pin.Id))
        {
            Selected.Remove(pin.Id);
            player.Message(MessageHud.MessageType.TopLeft, "2ndHoe survey: pin deselected");
            return;
        }

        // With one pin selected, the second pick decides what happens. Two area pins of one survey
        // where either is mid-field are linked directly. A same-survey pair that is a road,
        // already linked, or two open ends becomes an insert pair. Any other same-area pick is
        // refused.
        if (Selected.Count == 1)
        {
            Pin first = Find(Selected[0], road);
            // a mid-field pin links directly to another pin of its area
            if (first != null && !road && first.Root == pin.Root && (first.Mid || pin.Mid))
            {
                Selected.Clear();
                if (first.Links.Contains(pin.Id))
                {
                    player.Message(MessageHud.MessageType.TopLeft, "2ndHoe survey: already linked");
                    return;
                }
                PruneDead(first);
                PruneDead(pin);
                Link(first, pin.Id);
                Link(pin, first.Id);
                head = 0;
                player.Message(MessageHud.MessageType.TopLeft, "2ndHoe survey: pins linked");
                return;
            }

            // openEnds lets the two loose ends of an unclosed outline be paired, so a pin placed
            // between them closes the loop.
            bool openEnds = first != null && OutlineLinks(first) < 2 && OutlineLinks(pin) < 2 && !first.Mid && !pin.Mid;
            if (first != null && first.Root == pin.Root && (road || first.Links.Contains(pin.Id) || openEnds))
            {
                Selected.Add(pin.Id);
                player.Message(MessageHud.MessageType.TopLeft, "2ndHoe survey: click to place a pin between the two");
                return;
            }

            if (first != null && !road && first.Root == pin.Root)
            {
                player.Message(MessageHud.MessageType.Center, "2ndHoe survey: pick a pin next to the selected one");
                return;
            }
        }

        // A first pick, or a pick from another survey, replaces the selection with this pin alone
        // and ends chaining.
        Selected.Clear();
        Selected.Add(pin.Id);
        head = 0;
        bool area = !road && CountRoot(pin.Root) >= 3;
        player.Message(MessageHud.MessageType.TopLeft, area
            ? "2ndHoe survey: pin selected, E on a neighbouring pin (or the other open end) to place between them"
            : "2ndHoe survey: pin selected, click to place a pin linked to it");
    }

    // The wheel sets the pin's height; its slope with the length modifier,
    // its rotation with the undo modifier, its radius with the width modifier.
    static void Adjust(Pin pin, int step)
    {
        bool slope = Held(Plugin.LengthModifier.Value);
        bool widen = Held(Plugin.WidthModifier.Value);
        bool rotate = Held(Plugin.UndoModifier.Value);
        // Precedence is slope, then rotate, then width; with several modifiers held only the first
        // acts. Each wheel step moves slope 2.5 degrees, rotation 15 degrees, radius 0.25 m or
        // height 0.1 m.
        if (slope)
        {
            pin.Slope = Mathf.Clamp(pin.Slope + step * 2.5f, -MaxSlope, MaxSlope);
        }
        else if (rotate)
        {
            // Rotation steps from the current auto rotation when none was set, so the first step
            // turns from what the player sees. Repeat keeps it in 0..360, so 350 + 15 gives 5.
            pin.Rot = Mathf.Repeat(RotOf(pin) + step * 15f, 360f);
        }
        else if (widen)
        {
            // Area pins may shrink to radius 0, while road pins keep at least 0.5 m.
            pin.Radius = Mathf.Clamp(pin.Radius + step * 0.25f, pin.Road ? MinRadius : 0f, MaxRadius);
        }
        else
        {
            float height = pin.Height + step * 0.1f;
            // Height is held within the terrain raise and lower limits around the unmodified
            // ground under the pin's base. With ground 30 and raise 8, a step to 38.05 becomes 38.
            // If the clamped value is within 0.001 of the old height, the old value is kept
            // exactly, and the limit is reported.
            if (Terrain.BaseHeight(pin.Base, out float ground))
            {
                Compat.Limits(out float raise, out float lower);
                float clamped = Mathf.Clamp(height, ground - lower, ground + raise);
                if (clamped != height)
                {
                    height = Mathf.Abs(pin.Height - clamped) < 0.001f ? pin.Height : clamped;
                    Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, "2ndHoe survey: at the terrain " + (step > 0 ? "raise" : "lower") + " limit ("
                        + (step > 0 ? "+" + raise.ToString("0.#") : "-" + lower.ToString("0.#")) + " m from unmodified ground)");
                }
            }
            pin.Height = height;
        }
        // Every adjustment is written straight to the zdo.
        Save(pin);
    }

    /// <summary>
    /// KeyCode.None means the modifier is unbound, so it never counts as held.
    /// </summary>
    static bool Held(KeyCode key) => key != KeyCode.None && Input.GetKey(key);

    // Auto rotation: the summed flat direction towards the linked neighbours,
    // turned 90 degrees, measured clockwise from north. A manual rotation
    // (0-360) is used as it is.
    internal static float RotOf(Pin pin)
    {
        if (pin.Rot >= 0f)
        {
            return pin.Rot;
        }

        Vector3 sum = Vector3.zero;
        foreach (long link in pin.Links)
        {
            if (!ById.TryGetValue(link, out Pin other))
            {
                continue;
            }
            Vector3 dir = other.Pos - pin.Pos;
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.01f)
            {
                continue;
            }
            dir.Normalize();
            // Links are treated as lines, not arrows. A direction opposing the running sum is
            // flipped, so a pin mid-road with links due east and due west sums to east instead of
            // cancelling out.
            if (sum != Vector3.zero && Vector3.Dot(sum, dir) < 0f)
            {
                dir = -dir;
            }
            sum += dir;
        }

        // With no usable link, or only links closer than 0.1 m, the facing defaults to 90 degrees.
        if (sum.sqrMagnitude < 0.0001f)
        {
            return 90f;
        }

        // across is the sum turned a quarter turn, and Atan2(x, z) measures clockwise from +z. A
        // sum pointing east (1,0,0) gives across (0,0,-1) and so 180 degrees.
        Vector3 across = new(sum.z, 0f, -sum.x);
        return Mathf.Repeat(Mathf.Atan2(across.x, across.z) * Mathf.Rad2Deg, 360f);
    }

    static void Link(Pin pin, long other)
    {
        // Links are one-directional, so callers link both sides. Self-links and duplicates are
        // ignored, and saving happens only on a change.
        if (other == pin.Id || pin.Links.Contains(other))
        {
            return;
        }
        pin.Links.Add(other);
        Save(pin);
    }

    static void Unlink(Pin pin, long other)
    {
        if (pin.Links.Remove(other))
        {
            Save(pin);
        }
    }

    static void Save(Pin pin)
    {
        // A pin whose view is gone or invalid is skipped.
        ZDO zdo = pin.Zdo;
        if (zdo == null)
        {
            return;
        }

        // Ownership of the network view is claimed before the writes.
        if (!pin.View.IsOwner())
        {
            pin.View.ClaimOwnership();
        }

        zdo.Set(IdKey, pin.Id);
        zdo.Set(RootKey, pin.Root);
        zdo.Set(RoadKey, pin.Road);
        zdo.Set(MidKey, pin.Mid);
        // Links are stored as invariant-culture ids joined by commas, the form Scan parses back.
        List<string> links = new();
        foreach (long link in pin.Links)
        {
            links.Add(link.ToString(CultureInfo.InvariantCulture));
        }
        zdo.Set(LinksKey, string.Join(",", links));
        zdo.Set(HeightKey, pin.Height);
        zdo.Set(SlopeKey, pin.Slope);
        zdo.Set(RotKey, pin.Rot);
        zdo.Set(RadiusKey, pin.Radius);
    }

    static void Scan(Player player, bool now)
    {
        if (!now && Time.time < nextScan)
        {
            return;
        }

        // Rebuilds Pins and ById from every piece within twice Range of the player, so pins linked
        // to ones near the edge of Range stay known. When two pieces share an id, the first one
        // found is kept.
        nextScan = Time.time + ScanTime;
        Pins.Clear();
        ById.Clear();
        Scratch.Clear();
        // EnsureGhost runs first because the fallback height below subtracts Lift.
        EnsureGhost();
        Piece.GetAllPiecesInRadius(player.transform.position, Plugin.Range.Value * 2f, Scratch);
        foreach (Piece piece in Scratch)
        {
            if (!piece)
            {
                continue;
            }
            ZNetView view = piece.GetComponent<ZNetView>();
            ZDO zdo = view && view.IsValid() ? view.GetZDO() : null;
            if (zdo == null)
            {
                continue;
            }
            long id = zdo.GetLong(IdKey, 0);
            if (id == 0 || ById.ContainsKey(id))
            {
                continue;
            }

            Vector3 at = piece.transform.position;
            // Missing fields fall back to defaults: root is the pin's own id, height is the piece
            // height minus Lift, rotation -1 (auto) and radius 2.
            Pin pin = new()
            {
                Id = id,
                Root = zdo.GetLong(RootKey, id),
                Road = zdo.GetBool(RoadKey, false),
                Mid = zdo.GetBool(MidKey, false),
                View = view,
                Pos = at,
                Height = zdo.GetFloat(HeightKey, at.y - Lift.y),
                Slope = zdo.GetFloat(SlopeKey, 0f),
                Rot = zdo.GetFloat(RotKey, -1f),
                Radius = zdo.GetFloat(RadiusKey, 2f)
            };
            // Empty or malformed entries and 0 are skipped, so an empty links string yields no
            // links.
            foreach (string part in zdo.GetString(LinksKey, "").Split(','))
            {
                if (long.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out long link) && link != 0)
                {
                    pin.Links.Add(link);
                }
            }
            Pins.Add(pin);
            ById[id] = pin;
        }

        Heal(player);
    }

    // Links and roots that point at pins gone from the whole world are
    // repaired: the neighbours of a lost pin are joined again, and a survey
    // whose root is lost gets its lowest id as the new root.
    static void Heal(Player player)
    {
        // Collects, for each linked id not found by the scan, the pins holding that link, and
        // separately the roots not found.
        Dictionary<long, List<Pin>> missing = new();
        foreach (Pin pin in Pins)
        {
            foreach (long link in pin.Links)
            {
                if (ById.ContainsKey(link))
                {
                    continue;
                }
                if (!missing.TryGetValue(link, out List<Pin> holders))
                {
                    missing[link] = holders = new List<Pin>();
                }
                holders.Add(pin);
            }
        }

        HashSet<long> lostRoots = new();
        foreach (Pin pin in Pins)
        {
            if (!ById.ContainsKey(pin.Root))
            {
                lostRoots.Add(pin.Root);
            }
        }

        // Nothing dangling: the world-wide search below is skipped.
        if (missing.Count == 0 && lostRoots.Count == 0)
        {
            return;
        }

        // A link may simply reach past the scan radius. An id is treated as gone only when no pin
        // piece within 100000 m carries it.
        HashSet<long> alive = new();
        Scratch.Clear();
        Piece.GetAllPiecesInRadius(player.transform.position, 100000f, Scratch);
        foreach (Piece piece in Scratch)
        {
            ZNetView view = piece ? piece.GetComponent<ZNetView>() : null;
            ZDO zdo = view && view.IsValid() ? view.GetZDO() : null;
            long id = zdo != null ? zdo.GetLong(IdKey, 0) : 0;
            if (id != 0)
            {
                alive.Add(id);
            }
        }

        foreach (KeyValuePair<long, List<Pin>> entry in missing)
        {
            if (alive.Contains(entry.Key))
            {
                continue;
            }
            List<Pin> holders = entry.Value;
            foreach (Pin holder in holders)
            {
                Unlink(holder, entry.Key);
            }
            // For a lost pin, if exactly two holders become open outline ends of one survey, they
            // are joined to close the gap. Otherwise, two holders of one survey where one is
            // mid-field are joined directly.
            List<Pin> ends = holders.FindAll(p => !p.Mid && OutlineLinks(p) < 2);
            if (ends.Count == 2 && ends[0].Root == ends[1].Root)
            {
                Link(ends[0], ends[1].Id);
                Link(ends[1], ends[0].Id);
            }
            else if (holders.Count == 2 && (holders[0].Mid || holders[1].Mid) && holders[0].Root == holders[1].Root)
            {
                Link(holders[0], holders[1].Id);
                Link(holders[1], holders[0].Id);
            }
        }

        // Members of a lost root that lie outside the scan radius are not touched here.
        foreach (long lost in lostRoots)
        {
            if (alive.Contains(lost))
            {
                continue;
            }
            Pin first = null;
            foreach (Pin pin in Pins)
            {
                if (pin.Root == lost && (first == null || pin.Id < first.Id))
                {
                    first = pin;
                }
            }
            if (first == null)
            {
                continue;
            }
            foreach (Pin pin in Pins)
            {
                if (pin.Root == lost)
                {
                    pin.Root = first.Id;
                    Save(pin);
                }
            }
        }
    }

    static Pin Find(long id, bool road)
    {
        // Returns a pin only when it is of the requested kind, so road and area tools never pick
        // each other's pins.
        if (!ById.TryGetValue(id, out Pin pin) || pin.Road != road)
        {
            return null;
        }
        return pin;
    }

    /// <summary>
    /// Counts only scanned pins, so members beyond the scan radius are not included.
    /// </summary>
    internal static int CountRoot(long root)
    {
        int count = 0;
        foreach (Pin pin in Pins)
        {
            if (pin.Root == root)
            {
                count++;
            }
        }
        return count;
    }

    static int CountNear(Player player, bool road)
    {
        int count = 0;
        foreach (Pin pin in Pins)
        {
            // Uses flat distance within Range from the player.
            if (pin.Road == road && Flat(pin.Pos, player.transform.position) <= Plugin.Range.Value)
            {
                count++;
            }
        }
        return count;
    }

    static Vector3 OnGround(Vector3 p)
    {
        // Keeps the point as given when no ground height is found.
        if (!Shape.GroundHeight(p, out float height))
        {
            return p;
        }
        return new Vector3(p.x, height, p.z);
    }

    // The torches of the current mode are kept lit, the others put out.
    static void Fuel(bool road)
    {
        foreach (Pin pin in Pins)
        {
            ZDO zdo = pin.Zdo;
            Fireplace fire = pin.View ? pin.View.GetComponent<Fireplace>() : null;
            if (zdo == null || !fire)
            {
                continue;
            }
            float fuel = zdo.GetFloat(ZDOVars.s_fuel, 0f);
            float want = pin.Road == road ? fire.m_maxFuel : 0f;
            // A pin is rewritten only when off target. Lit pins within 0.5 of full fuel and unlit
            // pins at 0 are left alone, so there is no write or ownership claim every second.
            if (pin.Road == road ? fuel >= want - 0.5f : fuel <= 0f)
            {
                continue;
            }
            if (!pin.View.IsOwner())
            {
                pin.View.ClaimOwnership();
            }
            zdo.Set(ZDOVars.s_fuel, want);
        }
    }

    /// <summary>
    /// Horizontal distance on x and z; height is ignored in every range and nearest test.
    /// </summary>
    static float Flat(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;

    // The pin aimed at: the closest to the camera ray.
    static Pin AimedPin(bool road)
    {
        if (!GameCamera.instance)
        {
            return null;
        }
        Transform cam = GameCamera.instance.transform;
        Pin best = null;
        // Starts at AimTolerance, so only points nearer than 0.8 to the ray compete. Past 15 m
        // ahead, the side distance is divided by ahead/15: at 30 m, a 1.4 m offset counts as 0.7
        // and can still be aimed.
        float bestDistance = AimTolerance;

        foreach (Pin pin in Pins)
        {
            if (pin.Road != road)
            {
                continue;
            }

            // Each pin has two hit points: 0.8 m above its stored position, and its disc centre at
            // Height. A raised or lowered disc therefore stays aimable.
            foreach (Vector3 point in new[] { pin.Pos + Vector3.up * 0.8f, pin.Center })
            {
                Vector3 toPoint = point - cam.position;
                float ahead = Vector3.Dot(toPoint, cam.forward);
                // Points behind the camera, closer than 0.5 m ahead, or beyond AimReach are
                // skipped.
                if (ahead < 0.5f || ahead > AimReach)
                {
                    continue;
                }

                // laxer further from the camera
                float distance = Vector3.Cross(cam.forward, toPoint).magnitude / Mathf.Max(1f, ahead / MaxRadius);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = pin;
                }
            }
        }

        return best;
    }

    // ----- Ghost ----------------------------------------------------------------

    // A local, inert copy of the pin prefab that previews where a pin goes.
    // Building it also measures Lift: how far the prefab's origin sits above
    // its lowest collider point.
    static bool EnsureGhost()
    {
        if (ghost)
        {
            return true;
        }

        GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(PinPrefab) : null;
        if (!prefab)
        {
            return false;
        }

        // m_forceDisableInit is set only around Instantiate so the copy doesn't start as a network
        // object. The finally block resets it even if instancing throws.
        ZNetView.m_forceDisableInit = true;
        try
        {
            ghost = UnityEngine.Object.Instantiate(prefab);
        }
        finally
        {
            ZNetView.m_forceDisableInit = false;
        }
        ghost.name = "2ndHoe_PinGhost";

        // The copy is parked high up, and each enabled solid collider is asked for its point
        // nearest a spot 50 m below. Non-convex mesh colliders are left out because ClosestPoint
        // doesn't support them. The nearest point found is the lowest, so if it lies 0.1 m below
        // the origin, Lift is (0, 0.1, 0).
        Vector3 origin = new(0f, 5000f, 0f);
        Vector3 below = origin - Vector3.up * 50f;
        ghost.transform.SetPositionAndRotation(origin, Quaternion.identity);
        // Makes the physics scene see the new position before ClosestPoint is queried.
        Physics.SyncTransforms();
        Vector3 lowest = origin;
        float bestDistance = float.MaxValue;
        foreach (Collider collider in ghost.GetComponentsInChildren<Collider>())
        {
            if (collider.isTrigger || !collider.enabled)
            {
                continue;
            }
            if (collider is MeshCollider meshCollider && !meshCollider.convex)
            {
                continue;
            }
            Vector3 point = collider.ClosestPoint(below);
            float distance = Vector3.Distance(point, below);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                lowest = point;
            }
        }
        Lift = origin - lowest;

        // Once Lift is measured, colliders and behaviours are disabled and effect areas destroyed,
        // so the preview neither collides nor runs game logic.
        foreach (Collider collider in ghost.GetComponentsInChildren<Collider>(true))
        {
            collider.enabled = false;
        }
        foreach (MonoBehaviour behaviour in ghost.GetComponentsInChildren<MonoBehaviour>(true))
        {
            behaviour.enabled = false;
        }
        foreach (EffectArea area in ghost.GetComponentsInChildren<EffectArea>(true))
        {
            UnityEngine.Object.Destroy(area);
        }

        // The ghost layer is applied to every child when the game defines that layer.
        int layer = LayerMask.NameToLayer("ghost");
        if (layer >= 0)
        {
            foreach (Transform child in ghost.GetComponentsInChildren<Transform>(true))
            {
                child.gameObject.layer = layer;
            }
        }
        ghost.SetActive(false);
        return true;
    }

    static void Ghost(Vector3? pos, bool show)
    {
        // Hidden unless asked to show at a point. When shown, it is raised by Lift so it stands as
        // the real pin will.
        if (!show || !pos.HasValue)
        {
            if (ghost)
            {
                ghost.SetActive(false);
            }
            return;
        }

        if (!EnsureGhost())
        {
            return;
        }

        ghost.SetActive(true);
        ghost.transform.position = pos.Value + Lift;
    }

    // ----- Apply ------------------------------------------------------------------

    static void Apply(Player player, long root, Tool tool)
    {
        Shape shape = ShapeFor(root, RoadTool(tool), tool, out string why);
        // The selection is cleared whether or not the shape builds.
        Selected.Clear();
        if (shape == null)
        {
            player.Message(MessageHud.MessageType.Center, "2ndHoe survey: can't apply, " + why);
            return;
        }

        // Access is checked over the dress radius for dressed tools, and over the shape radius
        // otherwise.
        if (!PrivateArea.CheckAccess(shape.Center, Shape.Dressed(tool) ? shape.DressRadius : shape.Radius, true, false))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_privatezone");
            return;
        }

        // When Clear is not Off, clearing runs before the terrain edit, dropping nothing in
        // NoDrops mode.
        bool noDrops = Plugin.Clear.Value == ClearMode.NoDrops;
        if (Plugin.Clear.Value != ClearMode.Off)
        {
            Clearing.Run(player, shape, noDrops, true);
        }

        // Undo.Push receives whatever edit Terrain.Apply produced. When there is an edit, Reseat
        // appends the moved pins to its Pins list so undo can stand them back.
        string result = Terrain.Apply(tool, shape, out Undo.Edit edit);
        Undo.Push(edit);
        if (edit != null)
        {
            Reseat(root, edit.Pins);
        }

        // Plays the selected piece's TerrainOp placed effect at the shape centre when both exist.
        player.GetSelectedPiece()?.GetComponent<TerrainOp>()?.m_onPlacedEffect.Create(shape.Center, Quaternion.identity, null);
        if (Plugin.DevLoaded)
        {
            Plugin.Log.LogInfo(string.Format("[survey apply] {0} {1} step {2:0.0}: {3} | {4} | {5}", tool, shape.Mode, Plugin.Step.Value, shape.Describe(), Terrain.LastDiag, result));
        }
        player.Message(MessageHud.MessageType.TopLeft, "2ndHoe survey applied: " + result);
    }

    // After an apply the survey's pins are stood on the new ground; the old
    // bases go to the undo record.
    static void Reseat(long root, List<(long, Vector3)> moved)
    {
        foreach (Pin pin in new List<Pin>(Pins))
        {
            // Each survey pin whose ground moved by 0.05 m or more is re-placed on the new ground.
            // Its old base is recorded only when Restand succeeds, and nextScan 0 refreshes the
            // map on the next Tick.
            if (pin.Root != root || pin.View == null)
            {
                continue;
            }
            Vector3 at = pin.Base;
            if (GroundAfter(at, out float ground) && !(Mathf.Abs(ground - at.y) < 0.05f) && Restand(pin, new Vector3(at.x, ground, at.z)))
            {
                moved.Add((pin.Id, at));
            }
        }
        nextScan = 0f;
    }

    internal static void PutBack(Player player, List<(long, Vector3)> moved)
    {
        // The undo counterpart of Reseat: after a forced scan, each recorded pin still present and
        // more than 1 cm from its old base is re-placed there.
        Scan(player, now: true);
        foreach ((long id, Vector3 at) in moved)
        {
            if (ById.TryGetValue(id, out Pin pin) && pin.View && (pin.Base - at).sqrMagnitude > 0.0001f)
            {
                Restand(pin, at);
            }
        }
        nextScan = 0f;
    }

    /// <summary>
    /// Moves a pin by spawning a new prefab instance at the point with the old rotation and moving
    /// the Pin record to the new view. Saving then gives the new zdo the same id, root and links,
    /// and the old object is removed afterward. Links from other pins stay valid because the id is
    /// unchanged. If the new instance can't be made, the old pin is left untouched.
    /// </summary>
    static bool Restand(Pin pin, Vector3 pos)
    {
        GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(PinPrefab) : null;
        if (!prefab)
        {
            return false;
        }

        GameObject instance = UnityEngine.Object.Instantiate(prefab, pos + Lift, pin.View.transform.rotation);
        Piece piece = instance.GetComponent<Piece>();
        Player local = Player.m_localPlayer;
        if (piece && local)
        {
            piece.SetCreator(local.GetPlayerID(), Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
        }

        instance.GetComponent<WearNTear>()?.OnPlaced();
        ZNetView view = instance.GetComponent<ZNetView>();
        if (!view || !view.IsValid())
        {
            UnityEngine.Object.Destroy(instance);
            return false;
        }

        view.GetZDO().Set(Trim.FreeTag, true);
        ZNetView old = pin.View;
        pin.View = view;
        pin.Pos = pos + Lift;
        Save(pin);

        WearNTear wearNTear = old.GetComponent<WearNTear>();
        if (wearNTear)
        {
            wearNTear.Remove(true);
        }
        else
        {
            old.ClaimOwnership();
            ZNetScene.instance.Destroy(old.gameObject);
        }
        return true;
    }

    // The height the last apply left at a point, blended from its grid cells.
    static bool GroundAfter(Vector3 p, out float h)
    {
        h = 0f;
        // Blends the four grid corners around the point from Terrain.LastResults, weighting each
        // by nearness. Corners the last apply didn't touch are left out and the rest reweighted.
        // Below a total weight of 0.25 the point counts as untouched. At (10.5, 20.5) each corner
        // weighs 0.25, so even one present corner passes and gives its own height.
        int x = Mathf.FloorToInt(p.x);
        int z = Mathf.FloorToInt(p.z);
        float fx = p.x - x;
        float fz = p.z - z;
        float sum = 0f;
        float weights = 0f;
        for (int dx = 0; dx <= 1; dx++)
        {
            for (int dz = 0; dz <= 1; dz++)
            {
                if (Terrain.LastResults.TryGetValue(Terrain.GridKey(x + dx, z + dz), out float height))
                {
                    float weight = (dx == 0 ? 1f - fx : fx) * (dz == 0 ? 1f - fz : fz);
                    sum += height * weight;
                    weights += weight;
                }
            }
        }
        if (weights < 0.25f)
        {
            return false;
        }
        h = sum / weights;
        return true;
    }

    // ----- Preview ----------------------------------------------------------------

    internal static Shape PreviewShape(Player player, Tool tool)
    {
        bool road = RoadTool(tool);
        long root = FocusRoot(player, road);
        if (root == 0)
        {
            PreviewNote = "";
            cachedShape = null;
            cachedSig = 0;
            return null;
        }

        int sig = SurveySig(root, road, tool);
        // Rebuilds only when the signature changes. A cached failure is kept too, recognised by a
        // non-empty PreviewNote, so a broken survey is not rebuilt every frame.
        if (sig == cachedSig && (cachedShape != null || PreviewNote != ""))
        {
            return cachedShape;
        }

        cachedSig = sig;
        cachedShape = ShapeFor(root, road, tool, out string why);
        PreviewNote = cachedShape == null ? "no preview yet: " + why : "";
        return cachedShape;
    }

    static int SurveySig(long root, bool road, Tool tool)
    {
        // A rolling hash with multiplier 31 over every pin of the survey and kind, then the tool
        // and the settings that shape it. Floats count at hundredth resolution, so a 0.004 change
        // is not seen. Ids and links contribute their low 32 bits, and int arithmetic wraps.
        int h = (int)root ^ (int)(root >> 32);
        void Add(int v) => h = h * 31 + v;
        void F(float v) => Add(Mathf.RoundToInt(v * 100f));

        foreach (Pin pin in Pins)
        {
            if (pin.Root != root || pin.Road != road)
            {
                continue;
            }
            Add((int)pin.Id);
            F(pin.Pos.x);
            F(pin.Pos.z);
            F(pin.Height);
            F(pin.Slope);
            F(pin.Rot);
            F(pin.Radius);
            Add(pin.Mid ? 1 : 0);
            foreach (long link in pin.Links)
            {
                Add((int)link);
            }
        }
        Add((int)tool);
        Add(Plugin.Width.Value);
        Add(Plugin.LookAhead.Value ? 1 : 0);
        Add((int)Plugin.ModeFor(tool));
        // 0 is remapped to 1 because cachedSig 0 means nothing is cached.
        return h != 0 ? h : 1;
    }

    // The survey in focus: the aimed pin's, the selected pin's, the chain's,
    // or else the nearest pin's within range.
    static long FocusRoot(Player player, bool road)
    {
        long root = 0;
        if (Aimed != null)
        {
            root = Aimed.Root;
        }
        else
        {
            Pin selected = Selected.Count > 0 ? Find(Selected[0], road) : null;
            Pin chained = head != 0 ? Find(head, road) : null;
            if (selected != null)
            {
                root = selected.Root;
            }
            else if (chained != null)
            {
                root = chained.Root;
            }
            else
            {
                // The nearest pin of this kind within Range wins. On a tie, the later pin in Pins
                // wins because of <=.
                float best = Plugin.Range.Value;
                foreach (Pin pin in Pins)
                {
                    float distance = Flat(pin.Pos, player.transform.position);
                    if (pin.Road == road && distance <= best)
                    {
                        best = distance;
                        root = pin.Root;
                    }
                }
            }
        }
        return root;
    }

    static Shape ShapeFor(long root, bool road, Tool tool, out string why)
    {
        // Gathers the survey's pins of this kind and sums their heights for the mean passed to
        // Shape.FromField. For example, heights 10 and 12 give 11.
        List<Pin> pins = new();
        float heights = 0f;
        foreach (Pin pin in Pins)
        {
            if (pin.Root == root && pin.Road == road)
            {
                pins.Add(pin);
                heights += pin.Height;
            }
        }

        why = "no pins";
        if (pins.Count == 0)
        {
            return null;
        }

        // SurveyField.Build returns null with the reason in why when the pins don't make a shape.
        // The field carries the same signature as the preview cache.
        SurveyField field = SurveyField.Build(pins, road, out why);
        if (field != null)
        {
            field.Sig = SurveySig(root, road, tool);
        }
        return field != null ? Shape.FromField(field, tool, heights / pins.Count) : null;
    }

    // Draws the pins of the current mode: a tilted disc per pin, a pole down
    // to the ground where the height differs, the slope direction, the road
    // heading ticks and the links.
    internal static void Draw(Mesh mesh, Mesh fill, Player player)
    {
        bool road = RoadTool(Shape.Tool(player));
        // A signature over everything drawn, including the aimed and selected pins. The meshes are
        // rebuilt only when it changes or the line mesh is empty, and the seed differs by kind so
        // switching tools redraws.
        int sig = road ? 7 : 3;
        void Mix(int v) => sig = sig * 31 + v;

        foreach (Pin pin in Pins)
        {
            if (pin.Road != road)
            {
                continue;
            }
            Mix((int)pin.Id);
            Mix(Mathf.RoundToInt(pin.Pos.x * 100f));
            Mix(Mathf.RoundToInt(pin.Pos.y * 100f));
            Mix(Mathf.RoundToInt(pin.Pos.z * 100f));
            Mix(Mathf.RoundToInt(pin.Height * 100f));
            Mix(Mathf.RoundToInt(pin.Slope * 10f));
            Mix(Mathf.RoundToInt(pin.Rot));
            Mix(Mathf.RoundToInt(pin.Radius * 100f));
            foreach (long link in pin.Links)
            {
                Mix((int)link);
            }
        }
        Mix(Aimed != null ? (int)Aimed.Id : 0);
        foreach (long id in Selected)
        {
            Mix((int)id);
        }

        if (sig == drawSig && mesh.vertexCount > 0)
        {
            return;
        }
        drawSig = sig;

        List<Vector3> verts = new();
        List<Color> colors = new();
        List<int> lines = new();
        // Each line adds two fresh vertices, so lines never share a vertex and each keeps its own
        // colour.
        void Line(Vector3 a, Vector3 b, Color color)
        {
            lines.Add(verts.Count);
            verts.Add(a);
            colors.Add(color);
            lines.Add(verts.Count);
            verts.Add(b);
            colors.Add(color);
        }

        List<Vector3> fillVerts = new();
        List<Color> fillColors = new();
        List<int> triangles = new();

        foreach (Pin pin in Pins)
        {
            if (pin.Road != road)
            {
                continue;
            }

            Color color = Selected.Contains(pin.Id) ? SelectedColor : pin == Aimed ? AimColor : pin.Road ? RoadColor : pin.Mid ? MidColor : AreaColor;
            // Area pins with radius 0 still draw a 0.5 m disc so they stay visible.
            float radius = pin.Road || pin.Radius > 0.01f ? pin.Radius : 0.5f;
            float rot = RotOf(pin) * Mathf.Deg2Rad;
            // rise is the facing from RotOf. OnDisc lifts a flat offset by its projection on rise
            // times tan(slope), tilting the disc up toward the facing. With slope 45 and radius 2,
            // the rim point along rise sits 2 m above the centre.
            Vector3 rise = new(Mathf.Sin(rot), 0f, Mathf.Cos(rot));
            float tan = Mathf.Tan(pin.Slope * Mathf.Deg2Rad);
            Vector3 OnDisc(Vector3 flat) => pin.Center + flat + Vector3.up * (Vector3.Dot(flat, rise) * tan);

            Color fillColor = new(color.r, color.g, color.b, FillAlpha);
            // The fill is a fan: the centre vertex, then 37 rim vertices with the first repeated
            // at a full turn, joined by 36 triangles (centre, i, i+1).
            int centre = fillVerts.Count;
            fillVerts.Add(pin.Center);
            fillColors.Add(fillColor);
            Vector3 last = OnDisc(new Vector3(radius, 0f, 0f));
            fillVerts.Add(last);
            fillColors.Add(fillColor);
            for (int i = 1; i <= 36; i++)
            {
                float angle = i * 2f * Mathf.PI / 36f;
                Vector3 point = OnDisc(new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius));
                Line(last, point, color);
                fillVerts.Add(point);
                fillColors.Add(fillColor);
                triangles.Add(centre);
                triangles.Add(centre + i);
                triangles.Add(centre + i + 1);
                last = point;
            }

            // A pole from the ground base to the disc centre appears only when the set height
            // differs from the base by more than 5 cm.
            if (Mathf.Abs(pin.Height - pin.Base.y) > 0.05f)
            {
                Line(pin.Base, pin.Center, PoleColor);
            }

            if (Mathf.Abs(pin.Slope) > 0.1f)
            {
                Line(pin.Center, OnDisc(rise * radius * 0.6f), color);
            }

            foreach (long link in pin.Links)
            {
                if (!ById.TryGetValue(link, out Pin other) || other.Road != road)
                {
                    continue;
                }
                Vector3 dir = other.Pos - pin.Pos;
                dir.y = 0f;
                if (dir.sqrMagnitude < 0.01f)
                {
                    continue;
                }
                dir.Normalize();
                // Road pins get a tick along each link direction, from 0.7 to 1.15 radii out. The
                // link line itself is drawn once, from the pin with the lower id.
                if (pin.Road)
                {
                    Line(OnDisc(dir * radius * 0.7f), OnDisc(dir * radius * 1.15f), color);
                }
                if (pin.Id < other.Id)
                {
                    Line(pin.Center, other.Center, LinkColor);
                }
            }
        }

        mesh.Clear();
        mesh.SetVertices(verts);
        mesh.SetColors(colors);
        mesh.SetIndices(lines.ToArray(), MeshTopology.Lines, 0);
        mesh.RecalculateBounds();
        fill.Clear();
        fill.SetVertices(fillVerts);
        fill.SetColors(fillColors);
        fill.SetTriangles(triangles, 0);
        fill.RecalculateBounds();
    }

    internal static string Status(Tool tool)
    {
        bool road = RoadTool(tool);
        int count = 0;
        // Counts every scanned pin of the tool's kind, up to twice Range away, not only those
        // within Range as CountNear does.
        foreach (Pin pin in Pins)
        {
            if (pin.Road == road)
            {
                count++;
            }
        }
        string selection = Selected.Count == 2 ? ", 2 pins selected" : Selected.Count == 1 ? ", 1 pin selected" : head != 0 ? ", chaining" : "";
        int max = road ? Plugin.MaxRoadPins.Value : Plugin.MaxAreaPins.Value;
        return string.Format("Survey: {0} {1} pin(s) nearby, max {2} a survey{3}", count, road ? "road" : "area", max, selection);
    }

    internal static string Hint()
    {
        Pin pin = Aimed;
        // An armed tap takes priority over pin details. Width is shown as twice the radius.
        if (pending == Pending.Apply)
        {
            return string.Format("{0} again to APPLY ({1:0} s)", HoeWindow.KeyName(Plugin.ApplyKey.Value), WaitLeft);
        }
        if (pending == Pending.Destroy)
        {
            return string.Format("{0} again to DESTROY this mode's pins within {1:0} m ({2:0} s)", HoeWindow.KeyName(Plugin.DestroyPinsKey.Value), Plugin.Range.Value, WaitLeft);
        }
        if (pin == null)
        {
            return "Click: place pin · E on a pin: select · Middle click: remove";
        }
        return string.Format("Pin: height {0:0.0} m", pin.Height)
            + string.Format(", slope {0:0.#}°, faces {1:0}°{2}, width {3:0.#} m{4}", pin.Slope, RotOf(pin), pin.Rot < 0f ? " (auto)" : "", pin.Radius * 2f, pin.Mid ? " (mid-field)" : "")
            + " · Wheel height, Ctrl slope, Alt width, Shift rotate";
    }

    /// <summary>
    /// The runtime copy of one pin's zdo fields plus its network view; changes reach the world only
    /// through Save. Pos is the placed object's position (ground plus Lift), Height is the target
    /// surface height at the pin, and Rot is -1 for auto.
    /// </summary>
    internal sealed class Pin
    {
        internal long Id;
        internal long Root;
        internal bool Road;
        internal bool Mid;
        internal ZNetView View;
        internal Vector3 Pos;
        internal float Height;
        internal float Slope;
        internal float Rot;
        internal float Radius;
        internal readonly List<long> Links = new();

        /// <summary>
        /// Null when the view is gone or invalid; Save and Fuel skip such pins.
        /// </summary>
        internal ZDO Zdo => View && View.IsValid() ? View.GetZDO() : null;

        /// <summary>
        /// Center is the disc point at the set height; Base is the ground point under the placed
        /// object.
        /// </summary>
        internal Vector3 Center => new(Pos.x, Height, Pos.z);

        internal Vector3 Base => Pos - Lift;
    }

    // The torches are pins, not torches, while surveying: no interaction.
    [HarmonyPatch(typeof(Player), "Interact", new[] { typeof(GameObject), typeof(bool), typeof(bool) })]
    static class NoTorchUse
    {
        // Returning false skips the game's Interact. In the mode, every interaction is blocked
        // while a pin is aimed, so the use key only selects; otherwise only interacting with a pin
        // is blocked. Outside the mode everything passes.
        static bool Prefix(Player __instance, GameObject go)
        {
            if (__instance == Player.m_localPlayer && Aimed != null && On(__instance))
            {
                return false;
            }
            return !On(__instance) || !IsPin(go);
        }
    }
}
