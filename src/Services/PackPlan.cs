using System;
using System.Collections.Generic;

namespace Dallenex.Windows.Services;

/// <summary>
/// Counts of pack entries grouped by their four-way install verdict, plus a
/// "total" helper. Used both at the <see cref="PackPlan"/> level (whole pack)
/// and inside the per-kind breakdown the preview card renders.
/// </summary>
public sealed record PackVerdictCounts(int New, int Update, int Identical, int LocallyModified)
{
    /// <summary>Total entries summed across all four verdicts.</summary>
    public int Total => New + Update + Identical + LocallyModified;

    /// <summary>True when there are no entries at all (used by view models to
    /// switch on the empty-pack warning banner).</summary>
    public bool IsEmpty => Total == 0;
}

/// <summary>
/// One entry in a pack plan, flattened out of the kind-specific JsonElement so
/// the UI can render a row per group, profile, mod, etc. without downcasting.
/// </summary>
/// <param name="ItemId">Stable id of the entry — becomes its destination
/// folder name on disk and the input to the verdict pass.</param>
/// <param name="Kind">One of <c>share_group</c>, <c>user_profile</c>, the
/// <c>mod/lib/quest/disabled</c> quartet, <c>audio</c>, <c>playlist</c>, or
/// <c>mappool</c>.</param>
/// <param name="Title">Title from the item's manifest, or the directory name
/// for audio / playlists / mappools that ship without a title.</param>
/// <param name="DisplayTitle">Human-readable per-kind label produced by the
/// preview service: "12 audio files", the capped <c>share_group</c> summary,
/// etc. Lets the UI render a row that doesn't need to know about every kind's
/// id, version, or destination layout.</param>
/// <param name="Verdict">Verdict string from
/// <c>Dallenex.answer.compute_verdict</c> — one of <c>"new"</c>,
/// <c>"update"</c>, <c>"identical"</c>, <c>"locally_modified"</c>. Stored as a
/// string (rather than the C# enum) so adding a PY-side verdict variant
/// doesn't break deserialisation; the whitelist in <see cref="PackPlanEntry"/>
/// callers is the single C#-side check.</param>
/// <param name="LocalPath">Absolute path the item would land at in TOURNA.
/// Surfaced in the row's tooltip / a future preview-detail panel.</param>
public sealed record PackPlanEntry(
    string ItemId,
    string Kind,
    string Title,
    string DisplayTitle,
    string Verdict,
    string LocalPath);

/// <summary>
/// The answer a preview gives once the harvester + Dallenex brain have run.
/// Drives the importer view's "would-be" rows and lets the
/// importer apply those verdicts per item.
/// </summary>
/// <param name="PackId">Pack id on the wire — surfaced so the preview card can
/// label itself even when the importer is opened on a raw local archive.</param>
/// <param name="Version">Pack metadata version (1, 2, …). Independent of
/// <see cref="InstalledPackVersion"/> below.</param>
/// <param name="InstalledPackVersion">Optional version that's *already*
/// installed in TOURNA for this <see cref="PackId"/>, sourced from
/// <c>phase6_pack_installs</c>. When set, the preview card surfaces a
/// "Resubscribing? current installed: vN" banner — i.e. "this version is a
/// re-install of something you already have". Null for first-time subscribers
/// or when the local TOURNAData folder has never seen this pack id before.</param>
/// <param name="Name">Pack-supplied display name.</param>
/// <param name="Author">Pack-supplied author. Optional — can be null when the
/// publisher left it blank; the preview card hides the row rather than
/// rendering a stripe.</param>
/// <param name="AuthorUrl">Optional contact URL. Mirrors the QR card's
/// "ⓘ" author-link affordance.</param>
/// <param name="Description">Free-form prose. Used as the card body when
/// present.</param>
/// <param name="CoverEmoji">Leading emoji shown in the preview card's header.
/// Falls back to "📦" when null/blank so the import flow always has a visual
/// anchor.</param>
/// <param name="CreatedAt">Wall-clock timestamp when the pack was minted. Some
/// publishers leave this at <c>default</c> — the binder treats that as
/// "unknown" and the preview card's subtitle just renders the version + entry
/// count without a date stripe.</param>
/// <param name="Counts">Aggregate verdict counts across every entry the
/// harvester could decode. Mappools / share_groups / user_profiles are
/// counted once each (the brain only ever returns one verdict per item); mods
/// are counted per mod because the pack body lists each one separately.</param>
/// <param name="CountsByKind">Per-kind verdict counts. Each row in the
/// preview's kind breakdown shows, e.g.,
/// <c>{ "mod": { New: 3, LocallyModified: 1 } }</c>. Kinds with zero entries
/// in the pack are omitted from the dictionary entirely.</param>
/// <param name="Entries">Flat list of individually-classified entries. Order
/// matches the wire — quartets first, then audio, playlists, mappools by
/// beatmap_hash; the preview card uses this to render its expandable detail
/// rows.</param>
/// <param name="Unreadable">File names from the archive the harvester
/// couldn't decode (corrupt mod, unsupported container, etc.). Surfaced
/// separately so the UI can warn the user that the row was non-trivially
/// broken on the publisher's side.</param>
public sealed record PackPlan(
    string PackId,
    int Version,
    int? InstalledPackVersion,
    string Name,
    string? Author,
    string? AuthorUrl,
    string? Description,
    string CoverEmoji,
    DateTimeOffset CreatedAt,
    PackVerdictCounts Counts,
    IReadOnlyDictionary<string, PackVerdictCounts> CountsByKind,
    IReadOnlyList<PackPlanEntry> Entries,
    IReadOnlyList<string> Unreadable);
