using System.ComponentModel;

namespace Dallenex.Windows.Views.Settings;

/// <summary>
///  Backs one row of the "Plateformes en ligne" list.
/// </summary>
public sealed class OnlineAccount : INotifyPropertyChanged
{
    public OnlineAccount(OnlinePlatform platform, string username)
    {
        Platform = platform;
        _username = username;
    }

    public OnlinePlatform Platform { get; }

    /// <summary>Stable identity for the row, independent of its position
    /// in the list.</summary>
    public System.Guid Id { get; } = System.Guid.NewGuid();

    public string PlatformDisplayName =>
        Platform == OnlinePlatform.Chesscom ? "Chess.com" : "Lichess";

    public string Username
    {
        get => _username;
        set { _username = value; Raise(nameof(Username)); }
    }

    public bool IsActive
    {
        get => _isActive;
        set { _isActive = value; Raise(nameof(IsActive)); }
    }

    public bool IsPrimary
    {
        get => _isPrimary;
        set
        {
            // No single-primary rule is enforced here; clearing the flag on the other rows is left
            // to the caller.
            _isPrimary = value;
            Raise(nameof(IsPrimary));
            Raise(nameof(PrimaryButtonLabel));
            // The button label and its inverse flag both derive from _isPrimary, so all three are
            // raised together.
            Raise(nameof(IsNotPrimary));
        }
    }

    /// <summary>Inverse of IsPrimary, for visibility bindings.</summary>
    public bool IsNotPrimary => !_isPrimary;

    /// <summary>Display string for the "Définir principal / Principal"
    ///  toggle button on the Dans-mon-profil row. Flips between the
    ///  two states when the user re-elects the primary account.</summary>
    public string PrimaryButtonLabel =>
        _isPrimary ? "Principal" : Dallenex.Windows.Localization.Loc.T("Reglages.DefinirPrincipal");

    /// <summary>True for the user's own accounts; false for followed
    ///  profiles (see IsFollowed).</summary>
    public bool IsMine
    {
        get => _isMine;
        // IsFollowed is the inverse of IsMine and is raised alongside it; an account is always
        // exactly one of owned or followed.
        set { _isMine = value; Raise(nameof(IsMine)); Raise(nameof(IsFollowed)); }
    }

    public bool IsFollowed => !_isMine;

    /// <summary>New accounts start active and owned by the user.</summary>
    bool _isActive = true;
    bool _isMine  = true;

    public event PropertyChangedEventHandler? PropertyChanged;
    string _username;
    bool _isPrimary;
    void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
