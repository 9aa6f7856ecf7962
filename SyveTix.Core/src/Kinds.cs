namespace SyveTix.Core;

/// <summary>
/// What a zone or rule can collect. Primary tries these in declaration order (Screenshots last),
/// so Folders comes first: a folder named "site.js" is a folder, not code.
/// </summary>
public enum FileKind
{
    Folders, Images, Screenshots, Pdfs, Documents, Spreadsheets, Presentations,
    Archives, Installers, Code, Audio, Video, Apps,
}

/// <summary>
/// The member names are the stored layout names (RawValue lower-cases the first letter), so a
/// rename drops those widgets from older files.
/// </summary>
public enum WidgetKind
{
    Clock, Calendar, Agenda, SystemStats, Weather, Notes, Todo, NowPlaying, Launcher, Links,
    Web, Script, Shortcuts, Timer, Photo, Label, Zone, Calculator, Stopwatch, Countdown,
    Progress, Quote, Battery, Reminders, Crypto, Noise, Network, Gpu,
}
