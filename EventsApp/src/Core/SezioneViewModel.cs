/*
 * A collapsible form section that holds child form items and reports changes in its subtree
 * through LastChange. Setting Children subscribes again to their changes through TreeHelper, and
 * ItemCommand toggles IsExpanded. ListViewModel returns the section itself and, only while it is
 * expanded, the flattened children, so a form reads it again when LastChange moves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Disposables;


using ReactiveUI;
using System.Runtime.CompilerServices;
using System.Reactive.Concurrency;

namespace EventsApp.Core
{
    public class SezioneViewModel : BaseCellViewModel, IFormItemContainerViewModel
    {
        CompositeDisposable token;

        IEnumerable<IFormItemViewModel> child;

        public SezioneViewModel()
        {

            // The immediate scheduler runs the toggle at once on the calling thread.
            ItemCommand = ReactiveCommand.Create(() => IsExpanded = !IsExpanded, default, ImmediateScheduler.Instance);
        }

        public IEnumerable<IFormItemViewModel> Children
        {
            get
            {
                return child;
            }
            set
            {
                child = value;
                HandleChild();
            }
        }

        void HandleChild()
        {
            // The previous subscription is disposed first, so an old set of children no longer
            // updates LastChange.
            if (token != null)
            {
                token.Dispose();
                token = null;
            }
            // An empty child list gets no subscription; Children must not be null, since Count()
            // is called on it.
            if (child.Count() > 0)
            {
                token = TreeHelper.ObserveTreeChange(child, () =>
                {
                    LastChange = DateTime.Now;
                });
            }
        }


        private bool isExpanded;
        public bool IsExpanded
        {
            get
            {
                return isExpanded;
            }
            set
            {
                // Collapsing cascades: nested sections are closed first, so reopening this section
                // shows its subsections closed.
                if (!value)
                {
                    CollapseAllChildren();
                }
                this.RaiseAndSetIfChanged(ref isExpanded, value);
                // LastChange is stamped even when the value did not change.
                LastChange = DateTime.Now;
            }
        }

        private void CollapseAllChildren()
        {
            foreach (var subsection in Children.OfType<SezioneViewModel>())
            {
                subsection.IsExpanded = false;
            }
        }

        public IEnumerable<IFormItemViewModel> ListViewModel
        {
            get
            {
                var returnList = new List<IFormItemViewModel>();
                returnList.Add(this);
                if (IsExpanded)
                {
                    returnList.AddRange(TreeHelper.OnRevaluateList(Children));
                }
                return returnList;
            }
        }

        DateTime tree;
        public DateTime LastChange
        {
            get
            {
                return tree;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref tree, value);
            }
        }
    }
}
