using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Threading;

namespace CyveTor.ExampleHost
{
    /// <summary>What a view would do with a view model: set its properties, show them, let its timers run.</summary>
    public static class Properties
    {
        /// <summary>Sets a property from NAME=VALUE, where \n in the value stands for a line break.</summary>
        public static void Set(object target, string assignment)
        {
            var equals = assignment.IndexOf('=');
            var property = target.GetType().GetProperty(assignment.Substring(0, equals));
            var value = assignment.Substring(equals + 1).Replace("\\n", Environment.NewLine);
            property.SetValue(target, TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(value));
        }

        /// <summary>Prints the properties that the view model's own class declares, line breaks as \n.</summary>
        public static void Print(object viewModel, StringBuilder output)
        {
            foreach (var property in viewModel.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                var value = property.GetValue(viewModel);
                output.AppendLine(property.Name + "=" + (value == null ? "" : value.ToString().Replace(Environment.NewLine, "\\n")));
            }
        }

        /// <summary>Runs this thread's dispatcher for a while, as a window's message loop would.</summary>
        public static void LetTimersRun(TimeSpan time)
        {
            var frame = new DispatcherFrame();
            var timer = new DispatcherTimer(time, DispatcherPriority.Background, (s, e) => frame.Continue = false, Dispatcher.CurrentDispatcher);
            timer.Start();
            Dispatcher.PushFrame(frame);
            timer.Stop();
        }
    }
}
