using System;
using System.Collections.Generic;

namespace Dialogs;

/// <summary>
/// Undo history of the MPR windows: each entry is a delegate that puts back the state saved
/// before an edit; the most recent one is applied first.
/// </summary>
internal sealed class UndoBuffer
{
    private readonly Stack<Action> restorers = new Stack<Action>();

    public void Push(Action restore) => restorers.Push(restore);

    /// <summary>Applies and drops the latest entry; false when there is nothing to undo.</summary>
    public bool Undo()
    {
        if (restorers.Count == 0)
        {
            return false;
        }
        restorers.Pop()();
        return true;
    }
}
