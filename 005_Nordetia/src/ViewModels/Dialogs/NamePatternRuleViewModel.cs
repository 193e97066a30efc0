/*
 * Lets a dialog edit one name-pattern rule in place. Each editable property reads from and writes
 * to the wrapped rule, then passes that same rule to the parent's AddModifiedRule. Remove and move
 * commands only forward this instance to the parent, which owns the list order. IsFirst and IsLast
 * are worked out from the parent's list, and bindings learn of a new value only when
 * RaiseOrderChanged is called.
 */
using System.Collections.Generic;
using System.Linq;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using Nordetia.Repository.Enums;
using Nordetia.Repository.Models;

namespace Nordetia.ViewModels.Dialogs
{
    public class NamePatternRuleViewModel : MvxViewModel
    {
        private readonly LibraryFolderTreeItemViewModel _parent;

        private NamePatternRule _rule;

        private readonly MvxCommand _removeCommand;

        private readonly MvxCommand _moveUpCommand;

        private readonly MvxCommand _moveDownCommand;

        /// <summary>
        /// A new list is built on every read, and Exclude is its only effect choice.
        /// </summary>
        public static IReadOnlyCollection<ScanRuleEffect> ScanRuleEffects => new List<ScanRuleEffect>
        {
            ScanRuleEffect.Exclude
        };

        public static IReadOnlyCollection<ScanRuleTargetType> ScanRuleTargetTypes => ScanRuleTargetType.All;

        public static IReadOnlyCollection<NamePatternPatternType> PatternTypes => NamePatternPatternType.All;

        public static IReadOnlyCollection<ScanRulePropagation> Propagations => ScanRulePropagation.All;

        public NamePatternRule Rule
        {
            get => _rule;
            set => _rule = value;
        }

        public ScanRuleEffect Effect
        {
            get => Rule.Effect;
            // Each setter changes the shared rule object directly and raises no change
            // notification of its own.
            set
            {
                Rule.Effect = value;

                _parent.AddModifiedRule(Rule);
            }
        }

        public ScanRuleTargetType TargetType
        {
            get => Rule.TargetType;
            set
            {
                Rule.TargetType = value;

                _parent.AddModifiedRule(Rule);
            }
        }

        public NamePatternPatternType PatternType
        {
            get => Rule.PatternType;
            set
            {
                Rule.PatternType = value;

                _parent.AddModifiedRule(Rule);
            }
        }

        public string Pattern
        {
            get => Rule.Pattern;
            set
            {
                Rule.Pattern = value;

                _parent.AddModifiedRule(Rule);
            }
        }

        public ScanRulePropagation Propagation
        {
            get => Rule.Propagation;
            set
            {
                Rule.Propagation = value;

                _parent.AddModifiedRule(Rule);
            }
        }

        /// <summary>
        /// Both check this instance against the parent's current list, and an empty list gives
        /// null, so both are false.
        /// </summary>
        public bool IsFirst    => _parent.NamePatternRules.FirstOrDefault() == this;
        public bool IsLast     => _parent.NamePatternRules.LastOrDefault() == this;

        public MvxCommand RemoveCommand   => _removeCommand;
        public MvxCommand MoveUpCommand   => _moveUpCommand;
        public MvxCommand MoveDownCommand => _moveDownCommand;

        /// <summary>
        /// No can-execute check is supplied, so all three commands stay enabled whatever IsFirst or
        /// IsLast report.
        /// </summary>
        public NamePatternRuleViewModel(LibraryFolderTreeItemViewModel parent, NamePatternRule rule)
        {
            _parent = parent;

            Rule = rule;

            _removeCommand   = new MvxCommand(OnRemoveCommand);
            _moveUpCommand   = new MvxCommand(OnMoveUpCommand);
            _moveDownCommand = new MvxCommand(OnMoveDownCommand);
        }

        private void OnRemoveCommand()
        {
            _parent.RemoveNamePatternRule(this);
        }

        private void OnMoveUpCommand()
        {
            _parent.MoveNamePatternRuleUp(this);
        }

        private void OnMoveDownCommand()
        {
            _parent.MoveNamePatternRuleDown(this);
        }

        /// <summary>
        /// Only the two position flags are announced again, because they come from list order that
        /// this view model does not track.
        /// </summary>
        public void RaiseOrderChanged()
        {
            RaisePropertyChanged(nameof(IsFirst));
            RaisePropertyChanged(nameof(IsLast));
        }
    }
}
