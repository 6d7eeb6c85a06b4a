/*
 * Debug console log. Messages is observable so views can bind to it, AddMessage takes a category
 * and text, and MessageAdded carries the new DebugMessage.
 */
using System.Collections.ObjectModel;
using BrameLor.Wpf.Models;

namespace BrameLor.Wpf.Services;

public interface IDebugConsoleService
{
    ObservableCollection<DebugMessage> Messages { get; }
    void AddMessage(DebugMessageCategory category, string text);
    void Clear();
    event EventHandler<DebugMessage>? MessageAdded;
}
