using System;
using System.Text.Json;

namespace Dallenex.Windows.Services.Library
{
    /// <summary>
    /// A single saved entry in the user's library.
    /// </summary>
    public sealed record StudySnapshot(
        string Id,           // unique ID
        string FilePath,     // path to the backing file
        DateTime CreatedAt,  // when the snapshot was created
        string Label,        // short display name
        int MoveCount        // number of moves
    );
}
