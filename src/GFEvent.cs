/*
 * Bundles an id string, a one-character event type and a date into a value type, so assignment
 * copies all three fields.
 */
using System;

public struct GFEvent
{
    public string id;
    public char eventType;
    public DateTime eventDate;
}
