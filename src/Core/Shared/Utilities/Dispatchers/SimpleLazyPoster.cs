/*
 * Collects actions and hands them to a dispatcher as one posted work item. This happens once the
 * queued count reaches a threshold, or when Flush is called. Add, Clear and the drain all lock the
 * same list. The posted closure runs its snapshot in the order the actions were added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Core.Shared.Interfaces.Dispatchers;
using Core.Shared.Interfaces.Dispose;
using Core.Shared.Utilities.Dispose;

namespace Core.Shared.Utilities.Dispatchers;

public class SimpleLazyPoster : DisposableObjectBase
{
    private List<Action> Actions { get; } = [];
    private IDispatcher DispatcherToPostOn { get; }
    private DispatcherPriority PostPriority { get; }
    private int PostAfterNrOfActions { get; }
    private string Context { get; }

    public int NrOfItemsToPost => Actions.Count;

    public SimpleLazyPoster(IDisposeStack disposeStack, IDispatcher dispatcherToPostOn, DispatcherPriority postPriority, int postAfterNrOfActions, string context) : base(disposeStack)
    {
        DispatcherToPostOn = dispatcherToPostOn;
        PostPriority = postPriority;
        PostAfterNrOfActions = postAfterNrOfActions;
        Context = context;
    }

    /// <summary>
    /// Generic post events
    /// </summary>
    public virtual bool Add(Action postAction)
    {
        lock (Actions)
        {
            Actions.Add(postAction);

            // With PostAfterNrOfActions of 3, the first two adds return false and the third posts
            // all three. A threshold of 1 or less posts on every add.
            if (Actions.Count < PostAfterNrOfActions)
            {
                return false;
            }
        }

        // This runs after the lock is released, so another thread may drain the list first; this
        // call then finds it empty and posts nothing.
        PostCurrentActions();
        return true;
    }

    public virtual void Clear()
    {
        lock (Actions)
        {
            Actions.Clear();
        }
    }

    public virtual void Flush()
    {
        PostCurrentActions();
    }

    protected virtual void PostCurrentActions()
    {
        List<Action> actions;

        lock (Actions)
        {
            // Copying and clearing inside one lock puts each action in exactly one batch, even
            // when adds run concurrently.
            actions = Actions.ToList();
            Actions.Clear();
        }

        if (!actions.Any())
        {
            return;
        }

        DispatcherToPostOn.Post(() => PostActions(actions), PostPriority, Context);
    }

    private static void PostActions(ICollection<Action> actions)
    {
        foreach (Action action in actions)
        {
            action();
        }
    }
}
