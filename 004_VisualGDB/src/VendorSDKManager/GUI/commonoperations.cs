/*
 * Shared GUI routines that wrap a user prompt around a background task for deleting directories,
 * installing packages and removing SDKs, with one progress item per unit of work.
 * DeleteDirectoriesWithProgress is the common core: the prompting deletion, the SDK removal and
 * the sample-selection dialog all call it and read its result's Error. Failures inside a task are
 * counted instead of stopping the loop, then turned into one exception after the last item.
 */
using MeldeTia;
using MeldeTia.Tasks;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable.Services;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace VendorSDKManager.GUI
{
    public static class CommonOperations
    {
        /// <summary>
        /// Lists each directory as a bullet and asks first. Answering No returns without touching
        /// anything, an error is reported through the service, and the success box appears only
        /// when the result has no error.
        /// </summary>
        public static void DeleteDirectoriesWithPrompt(PortableGUIService service, string title, string[] dirArr)
        {
            if (!service.MessageBoxes.Ask("Do you want to delete the following directories?\n\n" +
                string.Join("\n", dirArr.ArraySelect(d => " * " + d)), CommonMessageBoxImageType.Warning))
                return;

            var ex = DeleteDirectoriesWithProgress(service, title, dirArr).Error;
            if (ex != null)
            {
                service.ReportException(ex);
                return;
            }

            service.MessageBoxes.Show("Successfully deleted selected directories", CommonMessageBoxImageType.Info);
        }

        public static OperationResult2<int> DeleteDirectoriesWithProgress(PortableGUIService service, string title, string[] dirArr)
        {
            // One ProgressItem per directory, in the same order as dirArr, so index i pairs each
            // stage with its directory inside the task.
            var stages = dirArr.ArraySelect(dir => new ProgressItem("Deleting " + dir)).ToArray();
            var itemizedTask = ItemsBuilder.Create(title, stages);
            return service.CommonDialogs.RunItemizedBackgroundTask(itemizedTask, ctx =>
            {
                int failedCount = 0;
                // Every directory is attempted even after a failure. For example, three
                // directories with one failing are all tried, and the task then throws "1
                // directories failed to delete".
                for (int i = 0; i < dirArr.Length; i++)
                    if (!StageRunner.RunProcessingItem(stages[i], () => Cleaner.DeleteToTrash(dirArr[i], null, false)))
                        failedCount++;
                if (failedCount > 0)
                {
                    throw new Exception(string.Format("{0} directories failed to delete", failedCount));
                }

                return dirArr.Length;

            }, 100);
        }

        public static void OpenDirectory(string dir)
        {
            // A null or missing directory is ignored. Otherwise the shell opens it with its
            // default handler, because UseShellExecute is set.
            if (dir != null && Directory.Exists(dir))
                Process.Start(new ProcessStartInfo { FileName = dir, UseShellExecute = true });
        }

        public static OperationResult2<int> InstallPackagesWithGUI(Asset[] jobs, PortableGUIService service)
        {
            // OrderBy is stable, so assets with equal Priority keep their given order, and the
            // progress items are flattened from this same sorted array so the stage list matches
            // the order the installers run in.
            jobs = jobs.OrderBy(j => j.Priority).ToArray();

            return service.CommonDialogs.RunItemizedBackgroundTask(ItemsBuilder.Create("Installing ESP-IDF tools", jobs.SelectMany(j => j.ProgressItems)), ctx =>
            {
                int successCount = 0;
                int failureCount = 0;
                // Every installer runs and reports success as a bool. Any failure throws after the
                // loop with a pluralized count; otherwise the success count is the result.
                foreach (var job in jobs)
                    if (job.Installer(ctx))
                        successCount++;
                    else
                        failureCount++;
                if (failureCount > 0)
                    throw new Exception(failureCount.Pluralize("package") + " failed to install");
                return successCount;
            }, 100);
        }

        /// <summary>
        /// Returns true once the user answers Yes, whether or not the deletion then succeeds, and
        /// false only when they decline.
        /// </summary>
        public static bool DeleteSDKWithPrompt(PortableGUIService service, IGuiServiceClient sdk, BuildCommand mgr, string extraFileToDelete = null)
        {
            // Names of tool directories no other SDK uses. When there are any, they are listed in
            // the prompt and an unchecked box offers to delete them too.
            var dependentToolsToDelete = PackageHelpers.GetObsoleteNames(sdk, mgr);
            AdvancedMessageBoxCheckBoxContext checkBox;
            AdvancedMessageBoxRequest request;
            if(dependentToolsToDelete.Length > 0)
            {
                request = new AdvancedMessageBoxRequest("Do you want to delete the following SDK?\n    " + sdk.DisplayName +
                "\n\nThe following tool directories are not used by other SDKs and can also be deleted:\n" +
                string.Join("\n", dependentToolsToDelete.ArraySelect(d => " * " + d)),
                CommonMessageBoxButtons.YesNo,
                CommonMessageBoxImageType.Question);
                checkBox = new AdvancedMessageBoxCheckBoxContext("Delete the " + dependentToolsToDelete.Length + " related tools", false);
            }
            else
            {
                request = new AdvancedMessageBoxRequest("Do you want to delete the following SDK?\n    " + sdk.DisplayName,
                CommonMessageBoxButtons.YesNo,
                CommonMessageBoxImageType.Question);
                checkBox = null;
            }
            if (CommonDialogResult.Yes == service.MessageBoxes.Show(request, checkBox))
            {
                string[] dirsToDelete;
                // Without the box ticked, only the SDK's DisplayName is deleted; ticking it
                // appends every listed tool name after it.
                if(checkBox != null && checkBox.IsChecked)
                {
                    dirsToDelete = new[] { sdk.DisplayName }.Concat(dependentToolsToDelete).ToArray();
                }
                else
                    dirsToDelete = new[] { sdk.DisplayName };

                var error = DeleteDirectoriesWithProgress(service, "Deleting SDK", dirsToDelete).Error;

                if (error != null)
                {
                    service.ReportException(error);
                }
                else
                {
                    // The extra file is removed only after the directories were deleted without
                    // error.
                    if (extraFileToDelete != null && System.IO.File.Exists(extraFileToDelete))
                        File.Delete(extraFileToDelete);
                    service.MessageBoxes.Show("Successfully deleted selected directories", CommonMessageBoxImageType.Info);
                }
                return true;
            }
            return false;
        }
        public static void InstallMissingDependenciesWithGUI(PortableGUIService service, BuildToolItem[] deps)
        {
            // Only dependencies not yet installed are passed on, each through the asset of its
            // first Installs entry. An empty or null list starts no task, and a failed install
            // surfaces as an exception from ThrowIfFailed.
            BuildToolItem[] missingDeps = PackageHelpers.FilterNotInstalled(deps);
            if (!missingDeps.IsNullOrEmpty())
                InstallPackagesWithGUI(missingDeps.ArraySelect(d => d.Installs[0].GetAsset()), service).ThrowIfFailed();
        }
    }
}
