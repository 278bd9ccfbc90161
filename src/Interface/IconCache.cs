/*
 * Loads a fixed list of icon textures from Unity Resources into one static dictionary keyed by
 * file name, then hands them out by name or by widget type. Only the constructor fills that
 * dictionary, so an IconCache must be constructed before the static lookups can find anything;
 * each new instance replaces the shared dictionary with a freshly loaded one. Name lookups report
 * a miss with -1 or null, while the widget-type lookup maps each handled type to a fixed key. A
 * static table at the end pairs sixteen widget types with the WidgetMenu each belongs to.
 */
using System.IO;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;

namespace Diva.Interface
{
    /// <summary>
    /// IconCache manages loading, creating and storing icons for diva.
    /// </summary>
    internal class IconCache
    {
        /// <summary>
        /// Shared by every instance and by both static GetIcon overloads. Keys are bare file names
        /// such as "file-o", plus the extra "empty" entry. It stays null until the first
        /// constructor runs.
        /// </summary>
        static Dictionary<string, Texture2D> _filename_icons_dictionary;

        /// <summary>
        /// Each entry is a Resources path without extension, and only its last segment becomes a
        /// dictionary key. Two entries ending in the same name would therefore collide in the
        /// constructor. Keys used by GetIcon(WidgetType) must match one of these last segments.
        /// </summary>
        private string[] _paths = { "Images/Icons/256-white/file-o",
            "Images/Icons/256-white/arrows", "Images/Icons/256-white/play-circle-o",
            "Images/Icons/256-white/desktop", "Images/Icons/256-white/laser",
            "Images/Icons/256-white/tag", "Images/Icons/256-white/scissor", "Images/Icons/256-white/scissors",
            "Images/Icons/256-white/cube", "Images/Icons/256-white/external-link-alt",
            "Images/Icons/256-white/backward", "Images/Icons/256-white/eye", "Images/Icons/256-white/forward",
            "Images/Icons/256-white/hdd-o", "Images/Icons/256-white/info", "Images/Icons/256-white/pause",
            "Images/Icons/256-white/pause-circle-o", "Images/Icons/256-white/play", "Images/Icons/256-white/save",
            "Images/Icons/256-white/steam", "Images/Icons/256-white/time-circle", "Images/Icons/256-white/measure",
            "Images/Icons/256-white/interact", "Images/Icons/256-white/close", "Images/Icons/256-white/flashlight",
            "Images/Icons/256-white/sampling_planes", "Images/Icons/256-white/ruler", "Images/Icons/256-white/counter",
            "Images/Icons/256-white/projections", "Images/Icons/256-white/tagging", "Images/Icons/256-white/convex_hull",
            "Images/Icons/256-white/film", "Images/Icons/256-white/spline", "Images/Icons/256-white/eraser",
            "Images/Icons/256-white/selector", "Images/Icons/256-white/size", "Images/Icons/256-white/2f",
            "Images/Icons/256-white/2d", "Images/Icons/256-white/about", "Images/Icons/256-white/arrow",
            "Images/Icons/256-white/avg_projection", "Images/Icons/256-white/circle",
            "Images/Icons/256-white/classification", "Images/Icons/256-white/camera", "Images/Icons/256-white/clock",
            "Images/Icons/256-white/communication", "Images/Icons/256-white/conditions", "Images/Icons/256-white/connect",
            "Images/Icons/256-white/credits", "Images/Icons/256-white/crop", "Images/Icons/256-white/csv",
            "Images/Icons/256-white/curve", "Images/Icons/256-white/cylinder", "Images/Icons/256-white/desktop_clipper",
            "Images/Icons/256-white/dicom", "Images/Icons/256-white/features", "Images/Icons/256-white/filter",
            "Images/Icons/256-white/finish", "Images/Icons/256-white/gaussian-spot", "Images/Icons/256-white/grid",
            "Images/Icons/256-white/headset", "Images/Icons/256-white/height", "Images/Icons/256-white/html",
            "Images/Icons/256-white/i", "Images/Icons/256-white/infer", "Images/Icons/256-white/json",
            "Images/Icons/256-white/lh", "Images/Icons/256-white/lines", "Images/Icons/256-white/mask",
            "Images/Icons/256-white/max_projection", "Images/Icons/256-white/md", "Images/Icons/256-white/min_projection",
            "Images/Icons/256-white/minus", "Images/Icons/256-white/notch", "Images/Icons/256-white/parameters",
            "Images/Icons/256-white/patient", "Images/Icons/256-white/planar", "Images/Icons/256-white/plus",
            "Images/Icons/256-white/profiler", "Images/Icons/256-white/python", "Images/Icons/256-white/question_mark",
            "Images/Icons/256-white/radius", "Images/Icons/256-white/redo", "Images/Icons/256-white/results",
            "Images/Icons/256-white/ring", "Images/Icons/256-white/sphere", "Images/Icons/256-white/study_info",
            "Images/Icons/256-white/sum_projection", "Images/Icons/256-white/tiff", "Images/Icons/256-white/times-circle",
            "Images/Icons/256-white/toggle_off", "Images/Icons/256-white/toggle_on", "Images/Icons/256-white/training",
            "Images/Icons/256-white/triangle", "Images/Icons/256-white/undo", "Images/Icons/256-white/upload",
            "Images/Icons/256-white/vr", "Images/Icons/256-white/vr-controller", "Images/Icons/256-white/vr-zeromq",
            "Images/Icons/256-white/volume-box", "Images/Icons/256-white/volume-box-icon", "Images/Icons/256-white/volume-spheres",
            "Images/Icons/256-white/volume-grids", "Images/Icons/256-white/reset", "Images/Icons/256-white/summary",
            "Images/Icons/256-white/channel1", "Images/Icons/256-white/channel2", "Images/Icons/256-white/channel3",
            "Images/Icons/256-white/channel4", "Images/Icons/256-white/r", "Images/Icons/256-white/l",
            "Images/Icons/256-white/ellipsoid", "Images/Icons/256-white/oriented_landmarks"
        }; // an array of all icons paths used by diva

        /// <summary>
        /// Rebuilds the static dictionary from scratch on every construction and reloads every
        /// path, so later lookups read only from the newest instance's dictionary.
        /// </summary>
        public IconCache()
        {
            _filename_icons_dictionary = new Dictionary<string, Texture2D>();

            // load all icons (bit inefficient but does the job)
            int t_size = _paths.Length;
            // Loading is synchronous, with one Resources.Load per path, so construction time grows
            // with the length of the path list.
            for (int i = 0; i < t_size; ++i)
            {
                // Path.GetFileName keeps only the part after the last slash, so
                // "Images/Icons/256-white/play-circle-o" gives the key "play-circle-o".
                string t_icon_name = Path.GetFileName(_paths[i]);
                // Resources.Load returns null when no asset exists at the path, and the as cast
                // yields null for a non-texture asset. In both cases the key is still stored with
                // a null value rather than left out.
                Texture2D t_texture = Resources.Load(_paths[i], typeof(Texture2D)) as Texture2D;
                // Dictionary.Add throws ArgumentException for a key already present, which is why
                // the file names in the path list must be unique.
                _filename_icons_dictionary.Add(t_icon_name, t_texture);
            }

            // placeholder texture prevents potential errors for widgets menu
            Texture2D t_empty_texture = new Texture2D(1, 1);
            // A 1x1 fully transparent texture gives callers a real, non-null image under the
            // "empty" key when no icon should be visible.
            t_empty_texture.SetPixel(0, 0, Color.clear);
            // Apply uploads the pixel change to the GPU; without it the cleared pixel would not
            // appear when the texture is drawn.
            t_empty_texture.Apply();
            // This entry is added after the loop, so a path whose file name is "empty" would make
            // this Add throw.
            _filename_icons_dictionary.Add("empty", t_empty_texture);
        }

        // get an icon from the dictionary by string name, fills texture with reference, returns -1 if failure
        public int GetIcon(string icon, out Texture2D texture)
        {
            // On a hit this returns 0 and the stored texture; on a miss it returns -1 and null. A
            // key whose asset failed to load still counts as a hit, giving 0 with a null texture.
            // A null name makes ContainsKey throw ArgumentNullException.
            if (_filename_icons_dictionary.ContainsKey(icon))
            {
                texture = _filename_icons_dictionary[icon];
                return 0;
            }

            texture = null;
            return -1;
        }

        // get an icon from the dictionary by string name, returns null pointer if failure
        public static Texture2D GetIcon(string icon)
        {
            // This check lets the method run before any IconCache exists. A caller gets null both
            // before construction and for an unknown key, and cannot tell these apart from an icon
            // that failed to load.
            if (_filename_icons_dictionary == null) return null;
            Texture2D texture;
            // TryGetValue needs one hash lookup, where ContainsKey followed by the indexer would
            // need two.
            return _filename_icons_dictionary.TryGetValue(icon, out texture) ? texture : null;
        }

        // return specific icon based on widgettype, returns correct icon for widget when assigning to button
        public static Texture2D GetIcon(WidgetType widget_type)
        {
            // Each case reads the dictionary through the indexer with no null or key check. An
            // IconCache must therefore have been constructed, or the lookup throws
            // NullReferenceException. Every key used here must also appear as a path file name, or
            // it throws KeyNotFoundException.
            switch (widget_type)
            {
                // BasicClipper and Clipper use different keys, "scissor" and "scissors", which are
                // separate entries in the path list.
                case WidgetType.BasicClipper:
                    {
                        return _filename_icons_dictionary["scissor"];
                    }
                case WidgetType.Clipper:
                    {
                        return _filename_icons_dictionary["scissors"];
                    }
                case WidgetType.DesktopClipper:
                    {
                        return _filename_icons_dictionary["desktop_clipper"];
                    }
                case WidgetType.Spline:
                    {
                        return _filename_icons_dictionary["spline"];
                    }
                case WidgetType.Tagger:
                    {
                        return _filename_icons_dictionary["tagging"];
                    }
                case WidgetType.Counter:
                    {
                        return _filename_icons_dictionary["counter"];
                    }
                case WidgetType.Ruler:
                    {
                        return _filename_icons_dictionary["ruler"];
                    }
                case WidgetType.Selector:
                    {
                        return _filename_icons_dictionary["selector"];
                    }
                // Sampler, BasicSampler and Viewer2D all return the same "sampling_planes" texture
                // object.
                case WidgetType.Sampler:
                    {
                        return _filename_icons_dictionary["sampling_planes"];
                    }
                case WidgetType.BasicSampler:
                    {
                        return _filename_icons_dictionary["sampling_planes"];
                    }
                case WidgetType.Cropper:
                    {
                        return _filename_icons_dictionary["crop"];
                    }
                case WidgetType.Flashlight:
                    {
                        return _filename_icons_dictionary["flashlight"];
                    }
                case WidgetType.Grids:
                    {
                        return _filename_icons_dictionary["grid"];
                    }
                case WidgetType.Information:
                    {
                        // The key is the single letter "i", the file name of
                        // "Images/Icons/256-white/i", and not the separate "info" entry.
                        return _filename_icons_dictionary["i"];
                    }
                case WidgetType.Profiler:
                    {
                        return _filename_icons_dictionary["profiler"];
                    }
                case WidgetType.Projections:
                    {
                        return _filename_icons_dictionary["projections"];
                    }
                case WidgetType.Scaler:
                    {
                        return _filename_icons_dictionary["size"];
                    }
                case WidgetType.OrientationLabel:
                    {
                        // OrientationLabel reuses the generic "external-link-alt" icon rather than
                        // a dedicated one.
                        return _filename_icons_dictionary["external-link-alt"];
                    }
                case WidgetType.ScreenCapture:
                    {
                        return _filename_icons_dictionary["camera"];
                    }
                case WidgetType.TransferFunction2F:
                    {
                        return _filename_icons_dictionary["2f"];
                    }
                case WidgetType.Reset:
                    {
                        return _filename_icons_dictionary["reset"];
                    }
                case WidgetType.Annotations:
                    {
                        // Annotations uses "volume-box-icon", not the separate "volume-box" entry.
                        return _filename_icons_dictionary["volume-box-icon"];
                    }
                case WidgetType.Player:
                    {
                        return _filename_icons_dictionary["film"];
                    }
                case WidgetType.Filters:
                    {
                        return _filename_icons_dictionary["filter"];
                    }
                case WidgetType.Viewer2D:
                    {
                        return _filename_icons_dictionary["sampling_planes"];
                    }
                case WidgetType.VoxelLearning:
                    {
                        return _filename_icons_dictionary["features"];
                    }
                case WidgetType.Parameters:
                    {
                        return _filename_icons_dictionary["parameters"];
                    }
                // The four channel widgets map one-to-one onto the keys "channel1" to "channel4".
                case WidgetType.Channel1:
                    {
                        return _filename_icons_dictionary["channel1"];
                    }
                case WidgetType.Channel2:
                    {
                        return _filename_icons_dictionary["channel2"];
                    }
                case WidgetType.Channel3:
                    {
                        return _filename_icons_dictionary["channel3"];
                    }
                case WidgetType.Channel4:
                    {
                        return _filename_icons_dictionary["channel4"];
                    }
                case WidgetType.Summary:
                    {
                        return _filename_icons_dictionary["summary"];
                    }
                case WidgetType.Volumetry:
                    {
                        // Volumetry is shown with the "ellipsoid" icon.
                        return _filename_icons_dictionary["ellipsoid"];
                    }
                case WidgetType.OrientedLandmarks:
                    {
                        return _filename_icons_dictionary["oriented_landmarks"];
                    }
                // Widget types with no case here get null, so callers assigning the result to a
                // button must handle a missing icon.
                default:
                    {
                        // Each of the sixteen widget types in the _active_widgets table below has
                        // a case above, so none of them reaches this null branch. That table has
                        // four Information, five Volume, three View and four VRAnnotations
                        // entries, in that order. A widget type absent from it has no menu pairing
                        // at all.
                        return null;
                    }
            }
        }

        // list of all widgets that are currently active in diva with their type, not in this list => not active
        public static readonly KeyValuePair<WidgetType, WidgetMenu>[] _active_widgets = {
            new KeyValuePair<WidgetType, WidgetMenu>(WidgetType.Information, WidgetMenu.Information),
            new KeyValuePair<WidgetType, WidgetMenu>(WidgetType.Player, WidgetMenu.Information),
            new KeyValuePair<WidgetType, WidgetMenu>(WidgetType.Parameters, WidgetMenu.Information),
            new KeyValuePair<WidgetType, WidgetMenu>(WidgetType.Summary, WidgetMenu.Information),
            new KeyValuePair<WidgetType, WidgetMenu>(WidgetType.Channel1, WidgetMenu.Volume),
            new KeyValuePair<WidgetType, WidgetMenu>(WidgetType.Channel2, WidgetMenu.Volume),
            new KeyValuePair<WidgetType, WidgetMenu>(WidgetType.Channel3, WidgetMenu.Volume),
            new KeyValuePair<WidgetType, WidgetMenu>(WidgetType.Channel4, WidgetMenu.Volume),
            new KeyValuePair<WidgetType, WidgetMenu>(WidgetType.Filters, WidgetMenu.Volume),
            new KeyValuePair<WidgetType, WidgetMenu>(WidgetType.Annotations, WidgetMenu.View),
            new KeyValuePair<WidgetType, WidgetMenu>(WidgetType.DesktopClipper, WidgetMenu.View),
            new KeyValuePair<WidgetType, WidgetMenu>(WidgetType.ScreenCapture, WidgetMenu.View),
            new KeyValuePair<WidgetType, WidgetMenu>(WidgetType.Counter, WidgetMenu.VRAnnotations),
            new KeyValuePair<WidgetType, WidgetMenu>(WidgetType.Ruler, WidgetMenu.VRAnnotations),
            new KeyValuePair<WidgetType, WidgetMenu>(WidgetType.Spline, WidgetMenu.VRAnnotations),
            new KeyValuePair<WidgetType, WidgetMenu>(WidgetType.OrientedLandmarks, WidgetMenu.VRAnnotations)
        };
    }
}
