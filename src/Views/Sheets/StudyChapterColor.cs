/*
 * Names the two piece colours a study chapter can take.
 */
namespace Dallenex.Windows.Views.Sheets;

public enum StudyChapterColor
{
    White,
    Black,
}
