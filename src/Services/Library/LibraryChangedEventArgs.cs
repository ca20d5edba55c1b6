namespace Dallenex.Windows.Services.Library;

public sealed class LibraryChangedEventArgs : EventArgs
{
  public LibraryChangedEventArgs(LibraryChangeKind kind, int revision)
  {
    Kind = kind;
    Revision = revision;
  }

  /// <summary>Ce qui a changé, pour que les vues ne rebâtissent que ce qui les
  /// concerne — `None` pour un simple bump de révision.</summary>
  public LibraryChangeKind Kind { get; }

  /// <summary>
  /// This is the library revision after the change, so listeners can tell events apart even when
  /// Kind is None.
  /// </summary>
  public int Revision { get; }
}
