using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace ObleRio.Builder
{
    public enum ParamKind { Check, Folder, OpenFile, SaveFile }

    /// <summary>Əməliyyatın bir parametri: qovluq, açılacaq və ya yaradılacaq fayl, yaxud bayraq.</summary>
    public class Param
    {
        public string Key;
        public ParamKind Kind;
        public string Label;
        public string Filter;
        public bool Value;          // bayrağın ilkin vəziyyəti
        public Control Input;       // ShowOp-un yaratdığı və sonra yenidən istifadə etdiyi sahə

        public string Text { get { return Input != null ? Input.Text : ""; } }

        // Before ShowOp has made the check box, its default stands.
        public bool Checked { get { return Input is CheckBox c ? c.Checked : Value; } }
    }

    /// <summary>Konfiqurator əmri: başlıq, izah, parametrlər və onlardan əmr sətrini quran Args.</summary>
    public class Op
    {
        public string Title;
        public string Desc;
        public bool Danger;
        public Func<Op, string> Args;
        public readonly List<Param> Params = new List<Param>();

        public Param P(string key) { return Params.First(p => p.Key == key); }

        public Op Folder(string key, string label) { return Add(key, ParamKind.Folder, label, null, false); }
        public Op Save(string key, string label, string filter) { return Add(key, ParamKind.SaveFile, label, filter, false); }
        public Op Open(string key, string label, string filter) { return Add(key, ParamKind.OpenFile, label, filter, false); }
        public Op Check(string key, string label, bool value) { return Add(key, ParamKind.Check, label, null, value); }

        Op Add(string key, ParamKind kind, string label, string filter, bool value)
        {
            Params.Add(new Param { Key = key, Kind = kind, Label = label, Filter = filter, Value = value });
            return this;
        }
    }
}
