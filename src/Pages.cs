/*
 * What MainWindow asks of its pages and the small command type its menu binds.
 */
using System.Windows.Input;

namespace Metla;

/// <summary>Страница главного окна: Shown при каждом показе, Ready — когда первая загрузка готова.</summary>
public interface IPage
{
    void Shown();
    Task Ready { get; }
}

/// <summary>Страница умеет перечитать свои данные.</summary>
public interface IRefreshable { void RefreshPage(); }

/// <summary>Страница узнаёт, что её скрыли.</summary>
public interface IHideable { void Hidden(); }

/// <summary>Страница занята долгой работой, которую уход прервёт.</summary>
public interface IBusy { bool IsBusy { get; } }

public sealed class RelayCommand(Action run) : ICommand
{
    public event EventHandler? CanExecuteChanged { add { } remove { } }
    public bool CanExecute(object? parameter) => true;
    public void Execute(object? parameter) => run();
}

/// <summary>Тема оформления; System следует настройке Windows.</summary>
public enum ThemeMode { System, Light, Dark }
