/*
 * A message-only exception derived from InvalidOperationException, so handlers for that base type
 * also catch it.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace AlnoRex.RibbonButtons.Flow.Processing;

[SuppressMessage("Design", "CA1032:Implement standard exception constructors",
    Justification = "Message-only variant is the service's only construction path.")]
internal sealed class FlowUserNotifiedException : InvalidOperationException
{
    public FlowUserNotifiedException(string message) : base(message)
    {
    }
}
