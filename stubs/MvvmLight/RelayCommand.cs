// Stand-in for MvvmLightLibs (GalaSoft.MvvmLight.Command.RelayCommand and RelayCommand<T>),
// which NuGet does not serve here. Only the constructors and members this program calls.
using System;
using System.Windows.Input;

namespace GalaSoft.MvvmLight.Command
{
    public class RelayCommand : ICommand
    {
        private readonly Action _execute;

        /// <summary>
        /// keepTargetAlive is ignored and the action is held by a strong reference, unlike
        /// MvvmLight, which by default keeps only a weak reference.
        /// </summary>
        public RelayCommand(Action execute, bool keepTargetAlive = false)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        }

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter) => _execute();
    }

    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> _execute;

        public RelayCommand(Action<T> execute, bool keepTargetAlive = false)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        }

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter)
        {
            if (parameter == null)
                _execute(default(T));
            else if (parameter is T value)
                _execute(value);
            else
                _execute((T)Convert.ChangeType(parameter, typeof(T), System.Globalization.CultureInfo.InvariantCulture));
        }
    }
}
