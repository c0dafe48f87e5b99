/*
 * Reads appointments from a running or newly started Outlook instance through late-bound COM
 * reflection calls and turns them into plugin activities; it also lists the folders that can be
 * picked as calendars. GetEvents walks each requested calendar folder with Find/FindNext under a
 * date filter, clips or widens each hit to the from–to window, and assigns it a group. That group
 * comes either from the first Outlook category, via a shared OutlookGroups list, or from a
 * per-subject group. GetAllCalendarFolders hands the folder tree to the recursive
 * EnumerateSubFolders, which builds " / "-separated path names. Fetched COM objects are passed to
 * Marshal.ReleaseComObject after use, and the application object is released in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using System.Reflection;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.DayStartShifting;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public static class OutlookCalendarImporter
    {
        /// <summary>
        /// Returns one activity per matching item across all given calendars; groups and activities
        /// are created only through the getNewGroup and getNewActivity factories, and a calendar
        /// whose OutlookCalendarId is null is read from the default folder.
        /// </summary>
        public static Activity[] GetEvents(List<OutlookCalendar> outlookCalendars, bool useCategories, Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to, TimeSpan dayStartShift)
        {
            // Declared outside the try so the finally block can release whatever instance was
            // obtained, even when a later COM call throws.
            object outlookApplication = null;

            try
            {
                try
                {
                    try
                    {
                        // The first attempt attaches to an Outlook instance that is already
                        // running.
                        outlookApplication = MarshalEx.GetActiveObject("Outlook.Application");
                    }
                    catch (System.IO.FileNotFoundException e)
                    {
                        // Only a FileNotFoundException whose message contains "Library not
                        // registered." is logged and retried; any other one is rethrown and leaves
                        // GetEvents.
                        if (!e.Message.Contains("Library not registered."))
                        {
                            throw;
                        }

                        ApplicationLog.WriteError(e);
                        // This retry can itself throw a COMException, which the outer handler
                        // turns into starting a new instance.
                        outlookApplication = MarshalEx.GetActiveObject("Outlook.Application");
                    }
                }
                catch (COMException e)
                {
                    ApplicationLog.WriteError(e);
                    // When no running instance can be reached, a new one is created from the
                    // ProgID.
                    var outlookType = Type.GetTypeFromProgID("Outlook.Application");
                    outlookApplication = Activator.CreateInstance(outlookType);
                }

                // The MAPI namespace is the root for both the category list and the folder lookups
                // below.
                var nameSpace = outlookApplication.GetType().InvokeMember("GetNamespace", BindingFlags.InvokeMethod, null, outlookApplication, new object[] { "MAPI" });

                var activities = new List<Activity>();
                // Shared by all calendars in this call: category groups accumulate once, while the
                // default slot is swapped per calendar.
                var groups = new OutlookGroups();

                // A COMException while reading categories abandons the loop silently, leaving only
                // the calendar default groups for GetGroup to return.
                try
                {
                    var categories = (System.Collections.IEnumerable)nameSpace.GetType().InvokeMember("Categories", BindingFlags.GetProperty, null, nameSpace, new object[] { });

                    foreach (var category in categories)
                    {
                        var group = getNewGroup();
                        // The category name serves as DisplayName, DisplayKey and SourceId;
                        // GetGroup later matches on DisplayName alone.
                        group.DisplayName = category.GetType().InvokeMember("Name", BindingFlags.GetProperty, null, category, new object[] { }).ToString();
                        group.DisplayKey = group.DisplayName;
                        // A color index outside 0–25 makes MapOutlookColorToColor throw
                        // ArgumentOutOfRangeException, which the COMException handler does not
                        // catch, so it leaves GetEvents.
                        group.Color = OutlookGroups.MapOutlookColorToColor((int)category.GetType().InvokeMember("Color", BindingFlags.GetProperty, null, category, new object[] { }));
                        group.SourceId = group.DisplayName;
                        groups.Add(group);
                    }

                    Marshal.ReleaseComObject(categories);
                }
                catch (COMException)
                {
                }

                // Built once and reused for every calendar; both dates use the "G" format of the
                // current culture and select items that overlap the from–to window.
                var filter = "[Start] <= \"" + to.ToString("G") + "\" AND [End] >= '" + from.ToString("G") + "'";
                foreach (var outlookCalendar in outlookCalendars)
                {
                    object rootCalendarFolder;

                    if (outlookCalendar.OutlookCalendarId == null)
                    {
                        // The folder comes from GetDefaultFolder with the constant 9 when no id is
                        // set; otherwise it is looked up by entry id.
                        rootCalendarFolder = nameSpace.GetType().InvokeMember("GetDefaultFolder", BindingFlags.InvokeMethod, null, nameSpace, new object[] { 9 });
                    }
                    else
                    {
                        rootCalendarFolder = nameSpace.GetType().InvokeMember("GetFolderFromId", BindingFlags.InvokeMethod, null, nameSpace, new object[] { outlookCalendar.OutlookCalendarId });
                    }

                    var appointmentItems = rootCalendarFolder.GetType().InvokeMember("Items", BindingFlags.GetProperty, null, rootCalendarFolder, null);

                    var calendarGroup = getNewGroup();
                    calendarGroup.DisplayName = outlookCalendar.Name;
                    calendarGroup.DisplayKey = calendarGroup.DisplayName;
                    calendarGroup.SourceId = outlookCalendar.OutlookCalendarId;
                    calendarGroup.Color = outlookCalendar.Color;
                    // Replaces the previous calendar's default in the list, so uncategorised or
                    // unmatched items fall back to the calendar they were read from.
                    groups.SetDefaultGroup(calendarGroup);

                    // Recreated per calendar, so the same subject in two calendars yields two
                    // separate groups.
                    var groupsDictionary = new Dictionary<String, Group>();

                    // Set before Find so recurring items are returned by the search as well.
                    appointmentItems.GetType().InvokeMember("IncludeRecurrences", BindingFlags.SetProperty, null, appointmentItems, new object[] { true });

                    var eventObject = appointmentItems.GetType().InvokeMember("Find", BindingFlags.InvokeMethod, null, appointmentItems, new object[] { filter });

                    // Find returns null when nothing matches, and FindNext returns null after the
                    // last match, which ends the loop.
                    while (eventObject != null)
                    {
                        var start = (DateTime)eventObject.GetType().InvokeMember("Start", BindingFlags.GetProperty, null, eventObject, null);
                        var end = (DateTime)eventObject.GetType().InvokeMember("End", BindingFlags.GetProperty, null, eventObject, null);
                        var isRecurring = (bool)eventObject.GetType().InvokeMember("IsRecurring", BindingFlags.GetProperty, null, eventObject, null);

                        // Non-recurring items are checked again against the window, and zero- or
                        // negative-length ones are dropped: an item with start equal to end is
                        // skipped. Recurring items are kept only when FromUnshiftedDateTime(start)
                        // is not after from.AsStartDate(dayStartShift).
                        if (!isRecurring
                            ? start <= to && end >= from && start < end
                            : DateTimeHelper.FromUnshiftedDateTime(start) <= from.AsStartDate(dayStartShift))
                        {
                            var text = eventObject.GetType().InvokeMember("Subject", BindingFlags.GetProperty, null, eventObject, null).ToString();
                            var location = eventObject.GetType().InvokeMember("Location", BindingFlags.GetProperty, null, eventObject, null).ToString();

                            var organizer = eventObject.GetType().InvokeMember("Organizer", BindingFlags.GetProperty, null, eventObject, null).ToString();

                            var activity = getNewActivity();
                            // For example, subject "Standup" with location "Room 4" becomes
                            // "Standup (Room 4)"; an empty location adds nothing.
                            activity.DisplayName = text + (string.IsNullOrEmpty(location) ? "" : " (" + location + ")");
                            var categoriesValue = eventObject.GetType().InvokeMember("Categories", BindingFlags.GetProperty, null, eventObject, null).ToString();
                            if (useCategories)
                            {
                                // Only the first listed category decides the group.
                                activity.Group = groups.GetGroup(categoriesValue);
                            }
                            else
                            {
                                // The lowercase key makes "Standup" and "STANDUP" share one group,
                                // whose name and color come from the spelling seen first.
                                if (!groupsDictionary.ContainsKey(text.ToLower()))
                                {
                                    var newGroup = getNewGroup();
                                    newGroup.DisplayName = text;
                                    newGroup.DisplayKey = newGroup.DisplayName;
                                    newGroup.Color = RandomColorGenerator.GetRandomColor(text);
                                    newGroup.SourceId = text;
                                    groupsDictionary.Add(text.ToLower(), newGroup);
                                }

                                activity.Group = groupsDictionary[text.ToLower()];
                            }

                            // With location "Room 4" and organizer "Ann" this gives "\nLocation:
                            // Room 4" + NewLine + "Organizer: Ann"; with no location the text
                            // starts directly at "Organizer: Ann".
                            var tooltipDescription = String.IsNullOrEmpty(location) ? "" : "\nLocation: " + location;
                            if (!String.IsNullOrEmpty(organizer))
                            {
                                tooltipDescription += (String.IsNullOrEmpty(location) ? "" : Environment.NewLine) + "Organizer: " + organizer;
                            }

                            activity.TooltipDescription = tooltipDescription;
                            // Details and tooltip are both derived from the same display name and
                            // description text.
                            activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(tooltipDescription);
                            activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(tooltipDescription);

                            if (isRecurring)
                            {
                                // A kept recurring item covers the whole requested window and is
                                // marked inactive instead of using its own times.
                                activity.StartTime = from;
                                activity.EndTime = to;
                                activity.IsActive = false;
                            }
                            else
                            {
                                // Clipped to the window: with from 09:00, to 17:00 and an item
                                // from 08:00 to 10:00, the activity runs 09:00–10:00.
                                activity.StartTime = start > from ? start : from;
                                activity.EndTime = end < to ? end : to;
                            }

                            activities.Add(activity);
                        }

                        // The current item is released before FindNext continues the same search.
                        Marshal.ReleaseComObject(eventObject);
                        eventObject = appointmentItems.GetType().InvokeMember("FindNext", BindingFlags.InvokeMethod, null, appointmentItems, null);
                    }

                    Marshal.ReleaseComObject(appointmentItems);
                    Marshal.ReleaseComObject(rootCalendarFolder);
                }

                Marshal.ReleaseComObject(nameSpace);

                return activities.ToArray();
            }
            finally
            {
                if (outlookApplication != null)
                {
                    Marshal.ReleaseComObject(outlookApplication);
                }
            }
        }

        /// <summary>
        /// Unlike GetEvents, this always creates an instance from the ProgID instead of attaching
        /// to a running one; each entry carries the folder's EntryID as Id and its path as Name.
        /// </summary>
        public static List<OutlookCalendarFolder> GetAllCalendarFolders()
        {
            object outlookApplication = null;

            try
            {
                var outlookType = Type.GetTypeFromProgID("Outlook.Application");
                outlookApplication = Activator.CreateInstance(outlookType);

                var nameSpace = outlookApplication.GetType().InvokeMember("GetNamespace", BindingFlags.InvokeMethod, null, outlookApplication, new object[] { "MAPI" });
                // The namespace's Folders are the top-level folders, so the walk starts at depth 0
                // with an empty path prefix.
                var calendarFolders = nameSpace.GetType().InvokeMember("Folders", BindingFlags.GetProperty, null, nameSpace, new object[] { });

                var returnList = new List<OutlookCalendarFolder>();

                EnumerateSubFolders(returnList, "", calendarFolders, 0);

                Marshal.ReleaseComObject(nameSpace);
                Marshal.ReleaseComObject(calendarFolders);

                return returnList;
            }
            finally
            {
                if (outlookApplication != null)
                {
                    Marshal.ReleaseComObject(outlookApplication);
                }
            }
        }

        /// <summary>
        /// Appends every folder in folders whose DefaultItemType is 1, naming it by its path under
        /// folderName. It then descends into folders of type 1 at any depth, and into any folder at
        /// depth 0 or 1. Tracing "Root / Sub / Deep": Root is read at depth 0, Sub at depth 1 and
        /// Deep at depth 2, and Deep's children are visited only if Deep has type 1.
        /// </summary>
        private static void EnumerateSubFolders(List<OutlookCalendarFolder> outlookCalendarFolders, string folderName, object folders, int depth)
        {
            var folder = folders.GetType().InvokeMember("GetFirst", BindingFlags.InvokeMethod, null, folders, null);
            while (folder != null)
            {
                try
                {
                    // All three properties are read before anything is added, so a failure on any
                    // of them skips this folder through the catch below.
                    var folderType = folder.GetType().InvokeMember("DefaultItemType", BindingFlags.GetProperty, null, folder, new object[] { });
                    var entryId = folder.GetType().InvokeMember("EntryID", BindingFlags.GetProperty, null, folder, new object[] { });
                    var name = folder.GetType().InvokeMember("Name", BindingFlags.GetProperty, null, folder, new object[] { });

                    if ((int)folderType == 1)
                    {
                        // For example, prefix "Root" and name "Team" give "Root / Team"; with an
                        // empty prefix the name stands alone.
                        outlookCalendarFolders.Add(new OutlookCalendarFolder
                        {
                            Name = string.IsNullOrEmpty(folderName) ? name.ToString() : folderName + " / " + name?.ToString(),
                            Id = entryId.ToString(),
                        });
                    }

                    var subFolders = folder.GetType().InvokeMember("Folders", BindingFlags.GetProperty, null, folder, new object[] { });

                    if ((int)folderType == 1 || depth <= 1)
                    {
                        EnumerateSubFolders(outlookCalendarFolders, string.IsNullOrEmpty(folderName) ? name.ToString() : folderName + " / " + name?.ToString(), subFolders, depth + 1);
                    }

                    Marshal.ReleaseComObject(subFolders);
                }
                catch (Exception ex)
                {
                    // A failing folder is logged and skipped, so enumeration of its siblings
                    // continues.
                    ApplicationLog.WriteError(ex);
                }
                finally
                {
                    // Runs on both paths, so each folder is released and the walk advances even
                    // after an error.
                    Marshal.ReleaseComObject(folder);
                    folder = folders.GetType().InvokeMember("GetNext", BindingFlags.InvokeMethod, null, folders, null);
                }
            }
        }
    }
}
