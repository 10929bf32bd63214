/*
 * Append-only text buffer that pushes newly added text to subscribers. Each subscription remembers
 * how many characters it has already received, so every delivery passes only the suffix beyond
 * that length. Appends and subscription changes lock the subscription list. Callbacks run outside
 * that lock, under a per-subscription lock, so a subscriber receives one piece at a time.
 */
using System;
using System.Collections.Generic;
using System.Text;

public class ObservableTextBuffer
{
    public delegate void TextReceiver(ObservableTextBuffer buffer, string newText);

    private class Subscription
    {
        private readonly ObservableTextBuffer _Buffer;
        public readonly TextReceiver callback;
        public int ConsumedLength;

        public Subscription(ObservableTextBuffer buffer, TextReceiver callback)
        {
            _Buffer = buffer;
            this.callback = callback;
            ConsumedLength = 0;
        }

        public void Deliver(string fullText)
        {
            lock (this)
            {
                // A snapshot no longer than what was already delivered is ignored. This keeps
                // concurrent appends that arrive out of order from resending text.
                if (ConsumedLength >= fullText.Length)
                    return;
                string newText = fullText.Substring(ConsumedLength);
                callback(_Buffer, newText);
                ConsumedLength = fullText.Length;
            }
        }
    }

    private StringBuilder _Text = new StringBuilder();
    private List<Subscription> _Subscriptions = new List<Subscription>();

    public string Text
    {
        get
        {
            lock (_Subscriptions)
                return _Text.ToString();
        }
    }

    public void Append(string text)
    {
        string fullText = null;
        Subscription[] subscriptions;
        lock (_Subscriptions)
        {
            _Text.Append(text);
            subscriptions = _Subscriptions.ToArray();
            // The snapshot is built only when someone will receive it. With no subscribers,
            // fullText stays null and the loop below does nothing.
            if (subscriptions.Length != 0)
                fullText = _Text.ToString();
        }

        foreach (Subscription subscription in subscriptions)
            subscription.Deliver(fullText);
    }

    public IDisposable Subscribe(TextReceiver receiver)
    {
        Subscription subscription = new Subscription(this, receiver);
        string fullText;
        lock (_Subscriptions)
        {
            _Subscriptions.Add(subscription);
            fullText = _Text.ToString();
        }

        // The new subscriber first receives all existing text. On an empty buffer nothing is
        // delivered.
        subscription.Deliver(fullText);
        // Disposing only removes the subscription from the list, so a delivery already in progress
        // still runs.
        return new ActionDisposable(() =>
        {
            lock (_Subscriptions)
                _Subscriptions.Remove(subscription);
        });
    }
}
