/*
 * Class marked [Plugin] that builds the CustomTitleRetreiver, with the plugin's assembly directory
 * holding the common rules and its content directory holding the local rules, and registers it as
 * an IDocumentRetreiver. Before returning, it moves a rules file from the older settings location
 * into the local path when that keeps user edits. It then writes the default rules if no local
 * file exists. Dispose passes through to the retriever.
 */
using System;
using System.IO;
using Oblatix.CyveTor.Common;
using Oblatix.CyveTor.Common.ServiceProviders.Manager;
using Oblatix.CyveTor.Plugins;
using Oblatix.CyveTor.Plugins.Documents;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Logging;

namespace Plugins.CustomTitle
{
    [Plugin]
    public class PluginRegistrator : IDisposable
    {
        #region Fields

        private readonly CustomTitleRetreiver _customTitleRetreiver;

        #endregion

        #region Constructors

        public PluginRegistrator(ApplicationSettings applicationSettings, IServiceRegistry serviceRegistry, PluginContext pluginContext)
        {
            _customTitleRetreiver = new CustomTitleRetreiver(
                pluginContext.AssemblyDir,
                pluginContext.ContentDir);

            serviceRegistry.RegisterInstance<IDocumentRetreiver>(_customTitleRetreiver);

            //Migrate from old path
            MigrateOldRulesFileIfExists(
                Path.Combine(applicationSettings.LocalSettingsFolder, @"Plugins\CustomTitle.txt"),
                _customTitleRetreiver.GetLocalRulesFilePath());

            CreateLocalRulesFileIfNotExists(_customTitleRetreiver.GetLocalRulesFilePath());
        }

        #endregion

        /// <summary>
        /// A file that still holds the default text is deleted. A customised old file is moved to
        /// the new path when nothing is there or the new file still has the default text. If the
        /// new file is customised too, both files are left in place. Errors are logged and the
        /// constructor continues.
        /// </summary>
        private void MigrateOldRulesFileIfExists(string oldPath, string newPath)
        {
            try
            {
                if (!File.Exists(oldPath))
                {
                    return;
                }

                if (File.ReadAllText(oldPath) == Resource.CustomTitleDefault)
                {
                    File.Delete(oldPath);
                }
                else
                {
                    if (!File.Exists(newPath))
                    {
                        EnsureDirectoryExistsForFile(newPath);
                        File.Move(oldPath, newPath);
                    }
                    else if (File.ReadAllText(newPath) == Resource.CustomTitleDefault)
                    {
                        File.Delete(newPath);
                        File.Move(oldPath, newPath);
                    }
                }
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
            }
        }

        /// <summary>
        /// Writes only when the file is absent, so an edited or migrated local file is kept.
        /// </summary>
        private void CreateLocalRulesFileIfNotExists(string localRulesFilePath)
        {
            try
            {
                if (!File.Exists(localRulesFilePath))
                {
                    EnsureDirectoryExistsForFile(localRulesFilePath);
                    File.WriteAllText(
                        localRulesFilePath,
                        Resource.CustomTitleDefault);
                    ApplicationLog.WriteInfo("Default local rules file created: {0}", localRulesFilePath);
                }
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
            }
        }

        private static void EnsureDirectoryExistsForFile(string filePath)
        {
            var folder = Path.GetDirectoryName(filePath);
            // GetDirectoryName returns null for a root path, and then nothing is created.
            if (folder != null && !Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
        }

        #region Disposable support
        public void Dispose()
        {
            // Stops the retriever's file watching.
            _customTitleRetreiver.Dispose();
        }
        #endregion
    }
}
