/*
 * Plain mutable state for a workspace's layout, tabs, panels, reminders and automatic backups,
 * plus a list of per-context sessions. The initializers give a fresh object its defaults, such as
 * a 0.5 split ratio, a sidebar width of 250, 100 percent zoom and the "outline" panel mode. No
 * member validates or clamps its value.
 */
namespace Roost.Core.Models;

public sealed class WorkspaceState
{
    public const string DefaultProfileId = "default";

    public string ProfileId { get; set; } = DefaultProfileId;

    public Guid? ActiveTabId { get; set; }

    public List<Guid> OpenTabIds { get; set; } = [];

    public Guid? SplitNoteId { get; set; }

    public double SplitRatio { get; set; } = 0.5;

    public bool OutlineVisible { get; set; } = true;

    public double SidebarWidth { get; set; } = 250;

    public List<WorkspaceContextSessionState> ContextSessions { get; set; } = [];

    public string? ActiveContextKey { get; set; }

    public string PanelMode { get; set; } = "outline";

    public double ZoomPercent { get; set; } = 100;

    public bool WordWrap { get; set; } = true;

    /// <summary>
    /// No initializer, so a new object holds the enum's default value.
    /// </summary>
    public WorkspaceTheme Theme { get; set; }

    public double? ShellLeftPaneWidth { get; set; }

    public double? ShellRightPaneWidth { get; set; }

    public double? ShellLibraryRightPaneWidth { get; set; }

    public bool ShellLeftPaneVisible { get; set; }

    public bool ShellRightPaneVisible { get; set; } = true;

    public bool ShellNoteSwitcherVisible { get; set; }

    public bool ShellLibraryPreviewVisible { get; set; } = true;

    public string? LastVisibleLibraryPage { get; set; }

    public int PreTrialProReminderCount { get; set; }

    public bool PreTrialProRemindersSuppressed { get; set; }

    public int PostTrialProReminderCount { get; set; }

    public bool PostTrialProRemindersSuppressed { get; set; }

    public bool AutomaticBackupsEnabled { get; set; } = true;

    public int AutomaticBackupFailureCount { get; set; }

    public DateTimeOffset? LastAutomaticBackupFailureUtc { get; set; }

    /// <summary>
    /// Set to the construction time; no setter here refreshes it on later changes.
    /// </summary>
    public DateTimeOffset UpdatedUtc { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class WorkspaceContextSessionState
{
    /// <summary>
    /// A new session has no ContextId and uses the "general" key and "General" display name.
    /// </summary>
    public Guid? ContextId { get; set; }

    public string ContextKey { get; set; } = "general";

    public string DisplayName { get; set; } = "General";

    /// <summary>
    /// Each session keeps its own tab list and layout, separate from the top-level OpenTabIds and
    /// SplitRatio.
    /// </summary>
    public List<Guid> OpenTabIds { get; set; } = [];

    public Guid? ActiveTabId { get; set; }

    public Guid? SplitNoteId { get; set; }

    public double SplitRatio { get; set; } = 0.5;

    public bool SidebarVisible { get; set; } = true;

    public double SidebarWidth { get; set; } = 250;
}
