using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Services;

namespace Maps.Plugins.Services
{
    public static class UiLog
    {
        /// <summary>Logs which element and property the user changed through a binding, and the new value.</summary>
        public static void HandleUserInput(DataTransferEventArgs e, string source)
        {
            if (e?.TargetObject == null || e.Property == null)
            {
                return;
            }

            var element = e.TargetObject as FrameworkElement;
            var name = string.IsNullOrEmpty(element?.Name) ? e.TargetObject.GetType().Name : element.Name;
            var value = e.TargetObject.GetValue(e.Property);
            Log.Trace(string.Format("User input in {0}: {1}.{2} = {3}", source, name, e.Property.Name, value ?? "null"));
        }
    }
}

namespace Maps.Plugins.Views.Utilities
{
    /// <summary>Merges plug-in menu items into a menu after the Separator named by each item's Tag, and takes them out again.</summary>
    public static class PerseusMenuProcessor
    {
        public const string DefaultAnchor = "PluginSection";
        private static IMenuPluginContainer container;
        private static readonly List<MenuItem> merged = new List<MenuItem>();

        public static void SetMenuPluginContainer(IMenuPluginContainer menuPluginContainer)
        {
            container = menuPluginContainer;
        }

        public static void ProcessMenu(Menu menu)
        {
            if (container == null || menu == null)
            {
                return;
            }

            // Items of one anchor keep their order: each goes after the previous one inserted there.
            var lastAtAnchor = new Dictionary<string, object>();
            foreach (var item in container.GetMenuItems().Where(i => !merged.Contains(i)))
            {
                var anchorName = item.Tag as string;
                if (string.IsNullOrEmpty(anchorName))
                {
                    anchorName = DefaultAnchor;
                }

                var anchor = FindSeparator(menu, anchorName);
                var owner = anchor?.Parent as ItemsControl;
                if (owner == null)
                {
                    Log.Warning("Plug-in menu item '" + item.Header + "' has no anchor named " + anchorName + ".");
                    continue;
                }

                var after = lastAtAnchor.TryGetValue(anchorName, out var previous) ? previous : anchor;
                owner.Items.Insert(owner.Items.IndexOf(after) + 1, item);
                lastAtAnchor[anchorName] = item;
                merged.Add(item);
            }
        }

        public static void UnprocessMenu(Menu menu)
        {
            foreach (var item in merged)
            {
                (item.Parent as ItemsControl)?.Items.Remove(item);
            }

            merged.Clear();
        }

        private static Separator FindSeparator(ItemsControl parent, string name)
        {
            foreach (var child in parent.Items)
            {
                if (child is Separator separator && separator.Name == name)
                {
                    return separator;
                }

                if (child is ItemsControl items && FindSeparator(items, name) is Separator found)
                {
                    return found;
                }
            }

            return null;
        }
    }
}

namespace Rendario.Applications.Perseus.Configuration.InputsProfiles
{
    public static class InputsHelper
    {
        public static InputsSettings GetInputsSettings()
        {
            return InputsSettings.Load();
        }

        /// <summary>Binds the command to the gesture ("Ctrl+G"); an empty gesture binds nothing.</summary>
        public static void BindCommandGesture(InputBindingCollection bindings, ICommand command, string gesture)
        {
            if (string.IsNullOrWhiteSpace(gesture))
            {
                return;
            }

            try
            {
                var keyGesture = (KeyGesture)new KeyGestureConverter().ConvertFromInvariantString(gesture);
                bindings.Add(new KeyBinding(command, keyGesture));
            }
            catch (Exception ex) when (ex is NotSupportedException || ex is ArgumentException)
            {
                Log.Warning("Input gesture '" + gesture + "' cannot be bound: " + ex.Message);
            }
        }
    }
}
