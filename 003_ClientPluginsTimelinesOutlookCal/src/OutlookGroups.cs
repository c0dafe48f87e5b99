/*
 * Holds the groups that an Outlook import can assign, with one of them marked as the fallback
 * default, and resolves an Outlook categories string to a group. SetDefaultGroup swaps the default
 * in and out of the list, GetGroup matches the first category by display name and falls back to
 * the default, and MapOutlookColorToColor turns a category color index into a color value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookGroups : List<Group>
    {
        /// <summary>
        /// While set, this group is also an element of the list itself.
        /// </summary>
        private Group defaultGroup;

        public Group DefaultGroup
        {
            get { return defaultGroup; }
        }

        /// <summary>
        /// Removes the previous default before adding the new one, so at most one default is held
        /// in the list through this method. Importing calendar A and then B leaves B's group in
        /// place of A's, while the category groups stay.
        /// </summary>
        public void SetDefaultGroup(Group defaultGroup)
        {
            // On the first call the field is null, and Contains(null) is false unless a null
            // element was added.
            if (Contains(this.defaultGroup))
            {
                Remove(this.defaultGroup);
            }

            this.defaultGroup = defaultGroup;
            Add(this.defaultGroup);
        }

        /// <summary>
        /// Indices 0 to 25 each map to one fixed RGB value; any other index throws.
        /// </summary>
        public static int MapOutlookColorToColor(int outlookColor)
        {
            switch (outlookColor)
            {
                case 0:
                    return ColorHelper.RgbValuesToColor(189, 236, 182);
                case 1:
                    return ColorHelper.RgbValuesToColor(238, 114, 95);
                case 2:
                    return ColorHelper.RgbValuesToColor(255, 187, 82);
                case 3:
                    return ColorHelper.RgbValuesToColor(247, 247, 161);
                case 4:
                    return ColorHelper.RgbValuesToColor(142, 124, 193);
                case 5:
                    return ColorHelper.RgbValuesToColor(213, 152, 205);
                case 6:
                    return ColorHelper.RgbValuesToColor(87, 208, 237);
                case 7:
                    return ColorHelper.RgbValuesToColor(66, 152, 183);
                case 8:
                    return ColorHelper.RgbValuesToColor(168, 195, 139);
                case 9:
                    return ColorHelper.RgbValuesToColor(215, 154, 82);
                case 10:
                    return ColorHelper.RgbValuesToColor(127, 206, 162);
                case 11:
                    return ColorHelper.RgbValuesToColor(244, 71, 59);
                case 12:
                    return ColorHelper.RgbValuesToColor(195, 113, 94);
                case 13:
                    return ColorHelper.RgbValuesToColor(51, 51, 51);
                case 14:
                    return ColorHelper.RgbValuesToColor(102, 102, 102);
                case 15:
                    return ColorHelper.RgbValuesToColor(153, 153, 153);
                case 16:
                    return ColorHelper.RgbValuesToColor(175, 162, 255);
                case 17:
                    return ColorHelper.RgbValuesToColor(152, 214, 233);
                case 18:
                    return ColorHelper.RgbValuesToColor(210, 161, 178);
                case 19:
                    return ColorHelper.RgbValuesToColor(237, 236, 148);
                case 20:
                    return ColorHelper.RgbValuesToColor(164, 239, 239);
                case 21:
                    return ColorHelper.RgbValuesToColor(138, 180, 248);
                case 22:
                    return ColorHelper.RgbValuesToColor(0, 128, 64);
                case 23:
                    return ColorHelper.RgbValuesToColor(51, 153, 255);
                case 24:
                    return ColorHelper.RgbValuesToColor(244, 215, 62);
                case 25:
                    return ColorHelper.RgbValuesToColor(191, 113, 94);
                default:
                    throw new ArgumentOutOfRangeException("outlookColor");
            }
        }

        public Group GetGroup(string categories)
        {
            // SetDefaultGroup must have been called before any lookup.
            if (DefaultGroup == null)
            {
                throw new Exception("Default group is null.");
            }

            // An item with no categories gets the default group.
            if (String.IsNullOrEmpty(categories))
            {
                return DefaultGroup;
            }

            // For example, "Red Category, Blue" yields "Red Category"; only the first entry is
            // used.
            string categoryName = categories.Split(new char[] { ',' }).First().Trim();

            // String == compares ordinally, so "red category" does not match "Red Category"; the
            // default group itself is part of the search.
            var group = this.FirstOrDefault(o => o.DisplayName == categoryName);

            // A category that has no group, for example because category loading failed, falls
            // back to the default group.
            if (group == null)
            {
                group = DefaultGroup;
            }

            return group;
        }
    }
}
