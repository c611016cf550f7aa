/*
 * WPF command that wraps an action and an optional predicate. A parameter that is not a T reaches
 * both as default(T). CanExecuteChanged is forwarded to CommandManager.RequerySuggested, so WPF
 * requeries on its own schedule.
 */
using System;
using System.Windows.Input;

namespace LiraResultsViewer
{
    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> _execute;
        private readonly Predicate<T>? _canExecute;

        public RelayCommand(Action<T> execute, Predicate<T>? canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public bool CanExecute(object parameter)
            => _canExecute == null || _canExecute(parameter is T p ? p : default!);

        public event EventHandler? CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public void Execute(object parameter) => _execute(parameter is T p ? p : default!);

        /// <summary>
        /// Forces a requery for every command bound through CommandManager, not only this one.
        /// </summary>
        public void RaiseCanExecuteChanged() => CommandManager.InvalidateRequerySuggested();
    }
}
