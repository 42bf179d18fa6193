// Stand-in for the game's notifications and the follower skin data their portraits are built from
// (NotificationFaith, NotificationRelationship, WorshipperData, SpineExtensions), written from what src/ calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class WorshipperData
{
    public static WorshipperData Instance { get; set; } = CreateDefault();

    public List<SkinAndData> Characters = new List<SkinAndData>();

    public class SkinAndData
    {
        public string Title;
        public List<CharacterSkin> Skin = new List<CharacterSkin>();
        public List<SlotsAndColours> SlotAndColours = new List<SlotsAndColours>();
    }

    public class CharacterSkin
    {
        public string Skin;
    }

    public class SlotsAndColours
    {
        public List<Color> Colours = new List<Color>();
    }

    /// <summary>The character whose skins include this name, or null (a skin from another mod has none).</summary>
    public SkinAndData GetColourData(string skinName)
    {
        return Characters.FirstOrDefault(character => character?.Skin != null && character.Skin.Any(skin => skin?.Skin == skinName));
    }

    /// <summary>Deer, Cat and Fox, each with one skin and two colour sets.</summary>
    internal static WorshipperData CreateDefault()
    {
        var data = new WorshipperData();
        foreach (string name in new[] { "Deer", "Cat", "Fox" })
        {
            data.Characters.Add(new SkinAndData
            {
                Title = name,
                Skin = new List<CharacterSkin> { new CharacterSkin { Skin = name } },
                SlotAndColours = new List<SlotsAndColours>
                {
                    new SlotsAndColours { Colours = new List<Color> { Color.white } },
                    new SlotsAndColours { Colours = new List<Color> { Color.black } }
                }
            });
        }
        return data;
    }
}

public static class SpineExtensions
{
    /// <summary>Resolves a follower's portrait skin; a skin the data lacks throws NullReferenceException here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static string ConfigureFollowerSkin(FollowerInfo followerInfo)
    {
        WorshipperData.SkinAndData data = WorshipperData.Instance.GetColourData(followerInfo.SkinName);
        string skin = data.Skin[Math.Min(followerInfo.SkinVariation, data.Skin.Count - 1)].Skin;
        int colour = Math.Min(followerInfo.SkinColour, data.SlotAndColours.Count - 1);
        return data.SlotAndColours[colour].Colours.Count > 0 ? skin + " #" + colour : skin;
    }
}

public class NotificationCentre : MonoBehaviour
{
    public enum NotificationType { BecameFriends, BecameLovers, BecameEnemies }

    /// <summary>Text of the notifications shown, newest last.</summary>
    internal static readonly List<string> Shown = new List<string>();
}

public abstract class NotificationBase : MonoBehaviour
{
    public enum Flair { None, Positive, Negative }

    /// <summary>What the notification shows; null until Configure completes.</summary>
    internal string Description;

    protected void Display(string text)
    {
        Description = text;
        NotificationCentre.Shown.Add(text);
        if (NotificationCentre.Shown.Count > 20) NotificationCentre.Shown.RemoveAt(0);
    }

    protected static string Portrait(FollowerInfo followerInfo, string portrait)
    {
        return followerInfo == null ? "no portrait" : "portrait " + portrait;
    }
}

public class NotificationFollower : NotificationBase
{
    public enum Animation { Normal, Happy, Sad, Angry }
}

public class NotificationFaith : NotificationBase
{
    /// <summary>The portrait is resolved first, so a broken skin throws before anything is shown.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Configure(string locKey, float faithDelta, FollowerInfo followerInfo, bool includeName, NotificationBase.Flair flair, bool showAdditionSubtractionSymbols, string[] args)
    {
        string portrait = followerInfo != null ? SpineExtensions.ConfigureFollowerSkin(followerInfo) : null;
        string delta = faithDelta.ToString("0.##", CultureInfo.InvariantCulture);
        if (showAdditionSubtractionSymbols && faithDelta > 0) delta = "+" + delta;
        string text = "Faith " + delta + ": " + locKey;
        if (args != null && args.Length > 0) text += " (" + string.Join(", ", args) + ")";
        if (includeName && followerInfo != null) text = followerInfo.Name + " - " + text;
        Display(text + " [" + Portrait(followerInfo, portrait) + "] " + flair);
    }
}

public class NotificationRelationship : NotificationBase
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Configure(NotificationCentre.NotificationType type, FollowerInfo followerInfoA, FollowerInfo followerInfoB, NotificationFollower.Animation a, NotificationFollower.Animation b, NotificationBase.Flair flair)
    {
        string portraitA = followerInfoA != null ? SpineExtensions.ConfigureFollowerSkin(followerInfoA) : null;
        string portraitB = followerInfoB != null ? SpineExtensions.ConfigureFollowerSkin(followerInfoB) : null;
        Display("Relationship " + type + ": " + followerInfoA?.Name + " [" + Portrait(followerInfoA, portraitA) + ", " + a + "] and "
            + followerInfoB?.Name + " [" + Portrait(followerInfoB, portraitB) + ", " + b + "] " + flair);
    }
}
