/*
 * Declares the kinds of configuration field a widget can expose and the sections the studio can
 * show.
 */
using System.Runtime;
using System.Windows;
using System.Windows.Controls;
using WpfImage = System.Windows.Controls.Image;
using SyveTix.Core;

namespace SyveTix.Windows.Studio;

/// <summary>Every way a widget exposes configuration.</summary>
public enum FieldType { Text, Number, Bool, Choice, Slider, Lines, Kinds, Folder, Command }

public enum StudioSection { Welcome, Gallery, Desktop, Organizer, Appearance, Profiles, Privacy, General }
