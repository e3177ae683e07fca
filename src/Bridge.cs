/*
 * Fallback for page actions Studio doesn't handle; every call throws, so the page receives an
 * error reply.
 */
using System;
using System.Collections.Generic;

// Ponte tra l’interfaccia web e le funzioni locali di Windows.
internal class Bridge
{
    public object Dispatch(string action, Dictionary<string, object> args)
    {
        throw new InvalidOperationException("Azione non disponibile.");
    }
}
