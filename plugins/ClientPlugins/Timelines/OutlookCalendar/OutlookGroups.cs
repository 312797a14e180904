/*
 * Holds the groups an Outlook import assigns appointments to, made up of category groups and one
 * default group, and maps Outlook category color indexes to colors. SetDefaultGroup must be called
 * before GetGroup, which otherwise throws. GetGroup resolves an item's comma-separated categories
 * by the first category and falls back to the default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>
    /// A list of groups that also tracks which entry is the default.
    /// </summary>
    public class OutlookGroups : List<Group>
    {
        private Group _defaultGroup;
        public Group DefaultGroup => _defaultGroup;

        /// <summary>
        /// The previous default is removed from the list and the new one appended, so category
        /// groups added earlier stay ahead of it during lookups. On the first call _defaultGroup is
        /// null, and Contains(null) is false unless a null was added.
        /// </summary>
        public void SetDefaultGroup(Group defaultGroup)
        {
            if (this.Contains(_defaultGroup))
            {
                Remove(_defaultGroup);
            }
            _defaultGroup = defaultGroup;
            Add(_defaultGroup);
        }

        /// <summary>
        /// Maps an Outlook category color index from 0 to 25 to an RGB color. Any other value
        /// throws ArgumentOutOfRangeException, which GetEvents does not absorb because it catches
        /// only COMException around category loading.
        /// </summary>
        public static int MapOutlookColorToColor(int outlookColor)
        {
            switch (outlookColor)
            {
                case 0:
                    return ColorHelper.RgbValuesToColor(214, 85, 81); //oRed 214, 85, 81
                case 1:
                    return ColorHelper.RgbValuesToColor(247, 194, 74); //oOrange 247,194,74
                case 2:
                    return ColorHelper.RgbValuesToColor(241, 202, 90); //oPeach 241, 202, 90
                case 3:
                    return ColorHelper.RgbValuesToColor(94, 180, 110); //oGreen 94, 180, 110
                case 4:
                    return ColorHelper.RgbValuesToColor(84, 174, 232); //oTeal 84, 174, 232
                case 5:
                    return ColorHelper.RgbValuesToColor(110, 129, 177); //oSteel 110, 129, 177
                case 6:
                    return ColorHelper.RgbValuesToColor(125, 101, 214); //oBlue 125, 101, 214
                case 7:
                    return ColorHelper.RgbValuesToColor(186, 116, 209); //oLavender 186, 116, 209
                case 8:
                    return ColorHelper.RgbValuesToColor(218, 120, 161); //oPlum 218, 120, 161
                case 9:
                    return ColorHelper.RgbValuesToColor(255, 116, 94); //oSalmon 255,116,94
                case 10:
                    return ColorHelper.RgbValuesToColor(63, 192, 179); //oSage 63, 192, 179
                case 11:
                    return ColorHelper.RgbValuesToColor(63, 180, 94); //oFern 63, 180, 94
                case 12:
                    return ColorHelper.RgbValuesToColor(84, 84, 202); //oMoss 84, 84, 202
                case 13:
                    return ColorHelper.RgbValuesToColor(40, 40, 40); //oCourt 40, 40, 40
                case 14:
                    return ColorHelper.RgbValuesToColor(41, 41, 41); //oFog 41, 41, 41
                case 15:
                    return ColorHelper.RgbValuesToColor(42, 42, 42); //oSmoke 42, 42, 42
                case 16:
                    return ColorHelper.RgbValuesToColor(43, 58, 81); //oZinc 43, 58, 81
                case 17:
                    return ColorHelper.RgbValuesToColor(63, 174, 232); //oIce 63, 174, 232
                case 18:
                    return ColorHelper.RgbValuesToColor(48, 48, 186); //oIndigo 48, 48, 186
                case 19:
                    return ColorHelper.RgbValuesToColor(210, 101, 210); //oIris 210, 101, 210
                case 20:
                    return ColorHelper.RgbValuesToColor(232, 101, 161); //oMagenta 232, 101, 161
                case 21:
                    return ColorHelper.RgbValuesToColor(255, 120, 84); //oCoral 255,120,84
                case 22:
                    return ColorHelper.RgbValuesToColor(198, 116, 22); //oRosewood 198,116,22
                case 23:
                    return ColorHelper.RgbValuesToColor(204, 139, 21); //oOlive 204,139,21
                case 24:
                    return ColorHelper.RgbValuesToColor(186, 166, 12); //oBrass 186,166,12
                case 25:
                    return ColorHelper.RgbValuesToColor(125, 130, 94); //oCedar 125, 130, 94
                default:
                    throw new ArgumentOutOfRangeException("outlookColor");
            }
        }

        /// <summary>
        /// A null or empty string gives the default. Otherwise only the first comma-separated name
        /// counts, trimmed, so "Work, Travel" looks up "Work". DisplayName must match exactly and
        /// case-sensitively. The search covers the whole list, default included, so a category
        /// named like the calendar matches that calendar's group. With no match the default is
        /// returned.
        /// </summary>
        public Group GetGroup(string categories)
        {
            if (DefaultGroup == null)
            {
                throw new Exception("Default group must be set!");
            }
            if (string.IsNullOrEmpty(categories))
            {
                return DefaultGroup;
            }

            string theFirstCategory = categories.Split(',').First().Trim();
            
            return this.FirstOrDefault(group => group.DisplayName == theFirstCategory) ?? DefaultGroup;
        }
    }
}
