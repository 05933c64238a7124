using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Globalization;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Threading;

namespace CyveTor.ExampleHost
{
    /// <summary>What a view would do with a view model: set its properties, show them, let its timers run.</summary>
    public static class Properties
    {
        /// <summary>Sets a property from NAME=VALUE, where \n in the value stands for a line break and NAME may be a path
        /// through properties and list items, as in CalendarList[0].IsChecked.</summary>
        public static void Set(object target, string assignment)
        {
            var equals = assignment.IndexOf('=');
            var path = assignment.Substring(0, equals).Split('.');
            foreach (var step in path.Take(path.Length - 1))
            {
                var bracket = step.IndexOf('[');
                target = target.GetType().GetProperty(bracket < 0 ? step : step.Substring(0, bracket)).GetValue(target);
                if (bracket >= 0)
                {
                    target = ((IList)target)[int.Parse(step.Substring(bracket + 1, step.Length - bracket - 2), CultureInfo.InvariantCulture)];
                }
            }
            var property = target.GetType().GetProperty(path.Last());
            var value = assignment.Substring(equals + 1).Replace("\\n", Environment.NewLine);
            property.SetValue(target, TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(value));
        }

        /// <summary>Prints the properties that the view model's own class declares (those that pass the filter), line breaks as \n,
        /// an error as its innermost message.</summary>
        public static void Print(object viewModel, StringBuilder output, Func<string, bool> filter = null)
        {
            foreach (var property in viewModel.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                if (filter != null && !filter(property.Name))
                {
                    continue;
                }
                var value = property.GetValue(viewModel);
                var items = value as IList;
                if (items != null && !(value is string))
                {
                    output.AppendLine(property.Name + "=" + items.Count + " items");
                    for (var i = 0; i < items.Count; i++)
                    {
                        var item = items[i];
                        output.AppendLine(string.Format("{0}[{1}]: {2}", property.Name, i, item is string ? item : DescribeItem(item, true)));
                    }
                    continue;
                }
                var error = value as Exception;
                output.AppendLine(property.Name + "=" + (value == null ? "" : error != null ? error.GetBaseException().Message
                    : value.ToString().Replace(Environment.NewLine, "\\n")));
            }
        }

        /// <summary>A list item's properties; those of the item's own assembly's types with theirs in braces.</summary>
        private static string DescribeItem(object item, bool expand)
        {
            return string.Join("; ", item.GetType().GetProperties().Select(p =>
            {
                var value = p.GetValue(item);
                return p.Name + "=" + (expand && value != null && value.GetType().Assembly == item.GetType().Assembly && !value.GetType().IsEnum
                    ? "{" + DescribeItem(value, false) + "}" : value);
            }));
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

    /// <summary>The wizard's thread, as a window's: runs the work that async methods hand back to it, and tells when
    /// the async void methods that were started on it (a view model's handlers) have ended.</summary>
    public class WizardThread : SynchronizationContext
    {
        private readonly BlockingCollection<Action> _posted = new BlockingCollection<Action>();
        private int _running;

        public override void Post(SendOrPostCallback callback, object state)
        {
            _posted.Add(() => callback(state));
        }

        public override void OperationStarted()
        {
            Interlocked.Increment(ref _running);
        }

        public override void OperationCompleted()
        {
            Interlocked.Decrement(ref _running);
            _posted.Add(() => { });
        }

        /// <summary>Runs the posted work until no async void method runs, or the time is up.</summary>
        public void RunUntilIdle(TimeSpan timeout)
        {
            var end = DateTime.UtcNow + timeout;
            Action action;
            while (Volatile.Read(ref _running) > 0 && _posted.TryTake(out action, TimeSpan.FromTicks(Math.Max(0, (end - DateTime.UtcNow).Ticks))))
            {
                action();
            }
        }
    }
}
