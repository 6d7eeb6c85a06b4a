/*
 * A single Invoke method for running an action through the UI dispatcher.
 */
using System;

namespace BrameLor.Wpf.Services;

public interface IUiDispatcher
{
    void Invoke(Action action);
}
