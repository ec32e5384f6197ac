// Stand-in for Coding4Fun's phone popups (MessagePrompt, InputPrompt): they stay open until the user answers,
// then raise Completed and Unloaded.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Coding4Fun.Phone.Controls
{
    public enum PopUpResult { Cancelled, NoResponse, UserDismissed, Ok }

    public class PopUpEventArgs<T, TPopUpResult> : EventArgs
    {
        public TPopUpResult PopUpResult { get; set; }
        public T Result { get; set; }
    }

    public abstract class PopUp<T, TPopUpResult> : Control
    {
        /// <summary>Open popups, the last on top.</summary>
        internal static readonly List<Control> OpenPopups = new List<Control>();
        public event EventHandler<PopUpEventArgs<T, TPopUpResult>> Completed;

        /// <summary>
        /// Show here only adds the popup to OpenPopups and draws nothing, whereas Coding4Fun puts
        /// the popup on screen; it closes only when Answer is called.
        /// </summary>
        public virtual void Show()
        {
            lock (OpenPopups) OpenPopups.Add(this);
        }

        protected void Close(T result, TPopUpResult popUpResult)
        {
            lock (OpenPopups) OpenPopups.Remove(this);
            if (Completed != null) Completed(this, new PopUpEventArgs<T, TPopUpResult> { Result = result, PopUpResult = popUpResult });
            RaiseUnloaded();
        }
    }

    public abstract class ActionPopUp<T, TPopUpResult> : PopUp<T, TPopUpResult>
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public bool IsCancelVisible { get; set; }

        /// <summary>The user's answer: Ok with the typed text, or Cancel.</summary>
        internal abstract void Answer(bool ok, string text);
    }

    public class MessagePrompt : ActionPopUp<string, PopUpResult>
    {
        internal override void Answer(bool ok, string text) { Close(string.Empty, ok ? PopUpResult.Ok : PopUpResult.Cancelled); }
    }

    public class InputPrompt : ActionPopUp<string, PopUpResult>
    {
        private string _value = string.Empty;
        public string Value { get { return _value; } set { _value = value ?? string.Empty; } }
        public InputScope InputScope { get; set; }

        internal override void Answer(bool ok, string text)
        {
            if (text != null) Value = text;
            Close(Value, ok ? PopUpResult.Ok : PopUpResult.Cancelled);
        }
    }
}
