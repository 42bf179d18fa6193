/*
 * Treats an animation part name as mouth-related when it contains mouth, jaw, tongue or lip, in
 * any letter case.
 */
namespace FollowerTalk;

internal static class FollowerAnimationParts
{
    public static bool IsMouth(string name)
    {
        // This is a substring match, so a name such as "upperJaw" also counts; a null name throws.
        return name.IndexOf("mouth", System.StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("jaw", System.StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("tongue", System.StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("lip", System.StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
