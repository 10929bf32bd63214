namespace CppProjectEngine.GUI.WPF
{
    public struct PoratablePresentablePopup : global::System.IEquatable<PoratablePresentablePopup>
    {
        private global::PopupModel _Model;
        private global::System.Windows.UIElement _Presenter;

        public PoratablePresentablePopup(PopupModel Model, global::System.Windows.UIElement Presenter) => (this._Model, this._Presenter) = (Model, Presenter);

        public PopupModel Model
        {
            [global::FilterAccess]
            get => _Model;
            set => _Model = value;
        }

        public global::System.Windows.UIElement Presenter
        {
            [global::FilterAccess]
            get => _Presenter;
            set => _Presenter = value;
        }

        [global::FilterAccess]
        public override string ToString()
        {
            global::System.Text.StringBuilder builder = new global::System.Text.StringBuilder();
            builder.Append($"PoratablePresentablePopup");
            builder.Append(" { ");
            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }
            builder.Append('}');
            return builder.ToString();
        }

        [global::FilterAccess]
        private bool PrintMembers(global::System.Text.StringBuilder builder)
        {
            builder.Append($"Model = {Model}");
            builder.Append($", Presenter = {Presenter}");
            return true;
        }

        public static bool operator !=(PoratablePresentablePopup left, PoratablePresentablePopup right) => !(left == right);

        public static bool operator ==(PoratablePresentablePopup left, PoratablePresentablePopup right) => left.Equals(right);

        [global::FilterAccess]
        public override int GetHashCode() => global::System.Collections.Generic.EqualityComparer<PopupModel>.Default.GetHashCode(Model) * -1521134295 + global::System.Collections.Generic.EqualityComparer<global::System.Windows.UIElement>.Default.GetHashCode(Presenter);

        [global::FilterAccess]
        public override bool Equals(object obj) => obj is PoratablePresentablePopup popup && Equals(popup);

        [global::FilterAccess]
        public bool Equals(PoratablePresentablePopup other) => global::System.Collections.Generic.EqualityComparer<PopupModel>.Default.Equals(Model, other.Model) && global::System.Collections.Generic.EqualityComparer<global::System.Windows.UIElement>.Default.Equals(Presenter, other.Presenter);

        [global::FilterAccess]
        public void Deconstruct(out PopupModel Model, out global::System.Windows.UIElement Presenter)
        {
            Model = this.Model;
            Presenter = this.Presenter;
        }
    }
}
