/*
 * Keeps a button-like element's enabled state in step with its bindable Command. When the Command
 * changes, the CanExecuteChanged handler moves from the old command to the new one and the state
 * is recomputed. A CommandParameter change recomputes it too. ElementClicked is called by the
 * element on a click: it runs the command only if the command can execute with the parameter, then
 * has the element raise its own Clicked.
 */
using System;
using System.Windows.Input;
using Xamarin.Forms;

namespace PeldeTia.Core
{
    /// <summary>A control that runs a command when clicked (see SAButtonElement).</summary>
    public interface ISAButtonElement
    {
        ICommand Command { get; }
        object CommandParameter { get; }
        bool IsEnabledCore { set; }
        void OnCommandCanExecuteChanged(object sender, EventArgs e);
        void PropagateUpClicked();
    }

    /// <summary>
    /// The command logic buttons share: the element is enabled while its command can execute
    /// with its parameter, and a click runs the command, then raises Clicked.
    /// </summary>
    public static class SAButtonElement
    {
        public static readonly BindableProperty CommandProperty = BindableProperty.Create(
            nameof(ISAButtonElement.Command), typeof(ICommand), typeof(ISAButtonElement), null,
            propertyChanging: OnCommandChanging, propertyChanged: OnCommandChanged);

        public static readonly BindableProperty CommandParameterProperty = BindableProperty.Create(
            nameof(ISAButtonElement.CommandParameter), typeof(object), typeof(ISAButtonElement), null,
            propertyChanged: (bindable, oldValue, newValue) => CommandCanExecuteChanged((ISAButtonElement)bindable, EventArgs.Empty));

        /// <summary>
        /// Runs before the new command is stored, so the old one is unhooked here; otherwise a
        /// replaced command could still enable or disable this element.
        /// </summary>
        private static void OnCommandChanging(BindableObject bindable, object oldValue, object newValue)
        {
            if (oldValue is ICommand command)
                command.CanExecuteChanged -= ((ISAButtonElement)bindable).OnCommandCanExecuteChanged;
        }

        private static void OnCommandChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var element = (ISAButtonElement)bindable;
            if (newValue is ICommand command)
                command.CanExecuteChanged += element.OnCommandCanExecuteChanged;
            CommandCanExecuteChanged(element, EventArgs.Empty);
        }

        public static void CommandCanExecuteChanged(ISAButtonElement element, EventArgs e)
        {
            var command = element.Command;
            // With no command the element stays enabled. Otherwise CanExecute with the current
            // parameter decides, and each later CanExecuteChanged comes back here to redo the
            // check.
            element.IsEnabledCore = command == null || command.CanExecute(element.CommandParameter);
        }

        public static void ElementClicked(VisualElement visualElement, ISAButtonElement element)
        {
            if (!visualElement.IsEnabled)
                return;
            var command = element.Command;
            if (command != null && command.CanExecute(element.CommandParameter))
                command.Execute(element.CommandParameter);
            // Clicked is still raised when there is no command or when the command can't execute;
            // only a disabled element stops it, at the check above.
            element.PropagateUpClicked();
        }
    }
}
