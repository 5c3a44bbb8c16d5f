/*
 * Publishes the items chosen in the publish tree through the publisher and keeps its enabled state
 * in step with both. It is enabled only while the tree has items to publish and the publisher is
 * not in the Publishing state. The constructor re-raises CanExecuteChanged when the tree's items
 * change and when publishing starts or stops, posting the last two to the UI thread. The publisher
 * receives a check that lists paths and asks the user whether to overwrite them, and any exception
 * from publishing is shown in a popup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Threading;
using Octopus.Colori.Core;
using Octopus.Colori.Core.Publish;
using Octopus.Colori.UI.Panels;
using Octopus.Colori.UI.Windows;

namespace Octopus.Colori.UI.Commands {
    public class Publish : AsyncCommand, ICommand {
        public event EventHandler? CanExecuteChanged;


        private PublishTree PublishTree { get; }

        private IProjectWindow Window { get; }

        private IPublisher Publisher { get; }

        private ILicense License { get; }

        private IConfiguration Configuration { get; }


        public Publish(IProjectWindow window, PublishTree publishTree, ILicense license, IPublisher publisher, IConfiguration configuration) {
            Window = window;
            Configuration = configuration;
            License = license;
            Publisher = publisher;
            PublishTree = publishTree;
            PublishTree.ItemsToPublishChanged += (s, e) => {
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            };
            Publisher.Started += (s, e) => {
                // Posting to Avalonia's UI thread lets bound controls re-query CanExecute on the
                // thread that owns them.
                Dispatcher.UIThread.Post(() => {
                     CanExecuteChanged?.Invoke(this, EventArgs.Empty);   
                });
            };
            Publisher.Stopped += (s, e) => {
                Dispatcher.UIThread.Post(() => {
                     CanExecuteChanged?.Invoke(this, EventArgs.Empty);   
                });
            };
        }

        public bool CanExecute(object? parameter) {
            return PublishTree.ItemsToPublish.Any() && Publisher.State != Core.Publish.State.Publishing;
        }

        protected override async Task ExecuteAsync(object? parameter) {
            // The same width is used for the overwrite question and the error popup.
            int popupWidth = 420;
            try {
                // The publisher passes this callback a set of paths, and the task's result is the
                // user's answer from a Yes/No popup whose positive button reads "Overwrite".
                Func<IReadOnlySet<string>, Task<bool>> preWriteCheckAsync = (paths) => {
                    // One path gives "file already exists"; two or more give "files already
                    // exist".
                    bool plural = paths.Count > 1;
                    string message = $"The following file{(plural ? "s" : "")} already exist{(plural ? "" : "s")} and will be overwritten:\n";
                    int limit = 6;
                    // At most six paths are listed plus a "more" line, except that exactly seven
                    // are all listed, so there is never a "1 more" line. For example, 7 paths
                    // gives a limit of 7 with no tail, and 10 paths lists six followed by "...4
                    // more".
                    if (paths.Count == limit + 1) limit++;
                    foreach (string path in paths.Take(limit))
                        message = message + "\n" + path;
                    if (paths.Count > limit)
                        message += $"\n...{paths.Count - limit} more";
                    var theme = App.Instance.Theme;
                    return Window.ShowYesNoPopup("Overwrite", "Cancel", message, "Overwrite Confirmation", false, popupWidth, theme.DialogNegativeButtonText, theme.DialogNegativeButtonBackground);
                };
                await Publisher.Publish(License, App.Instance.Session.User, Configuration, App.Instance.ComputeContext, PublishTree.ItemsToPublish.ToList(), preWriteCheckAsync);
            }
            catch (Exception ex) {
                Window.ShowPopup(ex.Message, "Publish Error", popupWidth);
            }
        }
    }
}
