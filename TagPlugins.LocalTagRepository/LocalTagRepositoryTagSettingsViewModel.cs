/*
 * Backs the settings dialog for a hand-typed list of tag combinations. Each edit to the text
 * restarts a two-second DispatcherTimer. When the timer fires, the text is parsed, de-duplicated
 * and filtered for the current Windows user, and the result is shown one combination per line as a
 * preview. If parsing throws, an error flag is raised instead. Initialize must run before
 * UserTagCombinations is assigned, because the setter uses the timer that Initialize creates, and
 * the edited text reaches the settings object only when OnOk runs.
 */
namespace TagPlugins.LocalTagRepository
{
    using System;
    using System.Collections.Generic;
    using System.Security.Principal;
    using System.Threading.Tasks;
    using System.Windows.Threading;
    using Oblatix.CyveTor.Common.TagSources;
    using Oblatix.CyveTor.Shared.Logging;
	using Oblatix.CyveTor.Shared.Tags;
	using Oblatix.CyveTor.Shared.Tags.TagsParser;

    public class LocalTagRepositoryTagSettingsViewModel : TagSourceSettingsViewModel
    {
        public string UserTagCombinations
        {
            get { return _userTagCombinations; }

            set
            {
                if (_userTagCombinations == value)
                {
                    return;
                }

                _userTagCombinations = value;
                // Stopping and then starting restarts the two-second countdown, so the preview is
                // rebuilt only after typing pauses; each further keystroke pushes it back again.
                _delayTimer.Stop();
                _delayTimer.Start();
                OnPropertyChanged("UserTagCombinations");
            }
        }

        public string Preview
        {
            get { return _preview; }

            set
            {
                if (_preview == value)
                {
                    return;
                }

                _preview = value;
                OnPropertyChanged("Preview");
            }
        }

        public bool ShowError
        {
            get { return _parseError; }

            set
            {
                if (_parseError == value)
                {
                    return;
                }

                _parseError = value;
                OnPropertyChanged("ShowError");
            }
        }

        /// <summary>
        /// Returns false for this source whatever the settings contain.
        /// </summary>
        public override bool ShowStartingTags
        {
            get { return false; }
        }

        private string _userTagCombinations;
        private string _preview;
        private bool _parseError;
        private DispatcherTimer _delayTimer;

        public override void Initialize(ITagSourceSettings settings)
        {
            _delayTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            _delayTimer.Tick += timerCompleted_Tick;

            // A null argument yields fresh settings; the cast on the next line assumes any
            // supplied settings are LocalTagRepositoryTagSourceSettings and throws otherwise.
            Settings = settings ?? new LocalTagRepositoryTagSourceSettings();
            // Assigning through the property starts the timer, but the GetPreview call below
            // builds the first preview at once rather than two seconds later.
            UserTagCombinations = ((LocalTagRepositoryTagSourceSettings)Settings).UserTagCombinations;
            ShowError = false;
            GetPreview();
        }
        
        private void timerCompleted_Tick(object sender, EventArgs e)
        {
            // Stopping makes each tick one-shot, so the preview is not rebuilt again until the
            // text changes.
            _delayTimer.Stop();
            GetPreview();
        }

        private void GetPreview()
        {
            ShowError = false;

            // Null or empty text clears the preview without calling the parser.
            if (string.IsNullOrEmpty(UserTagCombinations))
            {
                Preview = "";
            }
            else
            {
                try
                {
                    var validTagCombinations = LineParser.ParseTagCombinationLists(UserTagCombinations);
                    var distinctValidTagCombinations = TagCombinations.GetDistinctAndSingleCaseTagCombinations(validTagCombinations);
                    // This is the same parse, de-duplicate and user filter chain that
                    // LocalTagRepositoryTagSourceInstance.Update runs, so the preview matches what
                    // the source will publish.
                    var forTeamOrUser = TagCombinations.GetForTeamOrUser(distinctValidTagCombinations, WindowsIdentity.GetCurrent().Name, new HashSet<string>());

                    var builder = new System.Text.StringBuilder();
                    foreach (var parsedTagCombination in forTeamOrUser)
                    {
                        builder.AppendLine(parsedTagCombination);
                    }

                    Preview = builder.ToString();
                }
                catch (Exception ex)
                {
                    // On any failure the previous preview text is left in place and only ShowError
                    // signals the problem.
                    ApplicationLog.WriteError(ex);
                    ShowError = true;
                }
            }
        }

        public override Task<bool> BeforeOk()
        {
            // No validation is done here, so OK always proceeds.
            return TaskEx.FromResult(true);
        }

        public override Task OnOk()
        {
            var settings = (LocalTagRepositoryTagSourceSettings)Settings;
            // Until this runs, the settings object keeps its earlier text no matter what was
            // typed.
            settings.UserTagCombinations = UserTagCombinations;

            return TaskEx.FromResult(true);
        }
    }
}
