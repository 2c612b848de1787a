// Stand-in for Maps' plug-in SDK: the view-model base classes, commands and validation that the Velox plug-in derives from or creates. Not Maps itself.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Maps.Plugins.Interfaces;
using Maps.Plugins.ViewModels.Validation;

namespace Maps.Plugins.ViewModels
{
    public abstract class ViewModelBase : INotifyPropertyChanged, IDisposable
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void Dispose()
        {
            OnDispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected virtual void OnDispose(bool disposing) { }
    }

    public class MapsCommand : IMapsCommand
    {
        private readonly Action<object> execute;

        /// <param name="logExecution">Maps logs the command's executions; the stand-in does not.</param>
        public MapsCommand(Action<object> execute, string name, bool logExecution)
        {
            this.execute = execute;
            Name = name;
        }

        public string Name { get; }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter) => true;

        public virtual void Execute(object parameter) => execute(parameter);
    }

    /// <summary>Runs its action off the calling thread.</summary>
    public class MapsAsyncCommand : MapsCommand
    {
        public MapsAsyncCommand(Action<object> execute, string name) : base(execute, name, false) { }

        public override void Execute(object parameter) => ExecuteAsync(parameter);

        public Task ExecuteAsync(object parameter) => Task.Run(() => base.Execute(parameter));
    }
}

namespace Maps.Plugins.ViewModels.Interfaces
{
    public enum ApplySettingsResult { None, ProviderChanged }

    public interface ISettings
    {
        bool IsDirty { get; }
        bool IsValid { get; }
        event EventHandler AreSettingsChanged;
        ApplySettingsResult Apply();
        void ImportSettings();
        void RefreshSettings();
    }
}

namespace Maps.Plugins.ViewModels.Validation
{
    public class ValidationError
    {
        public ValidationError(string message, bool isNotBlocking)
        {
            Message = message;
            IsNotBlocking = isNotBlocking;
        }

        public string Message { get; }

        /// <summary>True for a warning that does not block going on.</summary>
        public bool IsNotBlocking { get; }
    }

    /// <summary>Rules of a view model; each is checked again when one of the properties it depends on changes.</summary>
    public class ValidationRules
    {
        private readonly List<(string Property, string[] DependsOn, Func<string> Message, Func<bool> IsValid)> rules =
            new List<(string, string[], Func<string>, Func<bool>)>();
        private readonly Dictionary<string, string> errors = new Dictionary<string, string>();

        public void Add(string propertyName, string[] dependsOn, Func<string> errorMessage, Func<bool> isValid, bool validateNow)
        {
            rules.Add((propertyName, dependsOn, errorMessage, isValid));
            if (validateNow)
            {
                Validate(rules.Last());
            }
        }

        public string this[string propertyName] => errors.TryGetValue(propertyName, out var error) ? error : null;

        public string Error => string.Join(Environment.NewLine, errors.Values);

        internal void OnPropertyChanged(string propertyName)
        {
            foreach (var rule in rules.Where(r => r.DependsOn.Contains(propertyName)).ToList())
            {
                Validate(rule);
            }
        }

        private void Validate((string Property, string[] DependsOn, Func<string> Message, Func<bool> IsValid) rule)
        {
            if (rule.IsValid())
            {
                errors.Remove(rule.Property);
            }
            else
            {
                errors[rule.Property] = rule.Message();
            }
        }
    }
}

namespace Maps.Plugins.ViewModels.Validation.Base
{
    public abstract class ValidationViewModelBase : ViewModelBase, IDataErrorInfo
    {
        protected ValidationRules Rules { get; } = new ValidationRules();

        public string this[string columnName] => Rules[columnName];

        public string Error => Rules.Error;

        protected override void OnPropertyChanged(string propertyName)
        {
            base.OnPropertyChanged(propertyName);
            Rules.OnPropertyChanged(propertyName);
        }
    }
}
