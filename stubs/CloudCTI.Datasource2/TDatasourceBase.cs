// Stand-in for CloudCTI's Datasource2 SDK, which the CloudCTI host program hands to its plug-ins and
// which is not published. It holds only what TDatasourceOpenDental uses, and the public calls through
// which a host drives a datasource.
using System;
using System.Collections.Generic;

namespace CloudCTI.Datasource2
{
    /// <summary>
    /// Initialize runs InitializeDatasource and then CreateDatasourceFields; GetData passes the
    /// kept row index by ref to AddDatasourceRows, so each call resumes where the subclass left it,
    /// and Total calls GetTotal on every read.
    /// </summary>
    public enum TDatasourceLogLevelEnum
    {
        Debug,
        Warning
    }

    public enum TDatasourceFieldTypeEnum
    {
        NUMBER,
        PHONE,
        TEXT,
        ORGANIZATION,
        EMAIL,
        ADDRESS,
        CITY,
        COUNTRY
    }

    public class TDatasourceField
    {
        public string Identifier { get; set; }
        public string FieldLabel { get; set; }
        public TDatasourceFieldTypeEnum FieldType { get; set; }
        public bool Disabled { get; set; }
    }

    public abstract class TDatasourceBase
    {
        private int mIndex = 0;

        public event Action<TDatasourceLogLevelEnum, string> LogEvent;

        public List<TDatasourceField> Fields { get; } = new List<TDatasourceField>();

        public int? Total
        {
            get { return GetTotal(); }
        }

        public void Initialize(string aJsonDatasourceSettings, bool aFullImport)
        {
            InitializeDatasource(aJsonDatasourceSettings, aFullImport);
            CreateDatasourceFields();
        }

        public bool GetData(int aRequestSize, List<string[]> aList)
        {
            return AddDatasourceRows(ref mIndex, aRequestSize, GetTotal(), aList);
        }

        protected abstract bool AddDatasourceRows(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList);

        protected abstract void CreateDatasourceFields();

        protected abstract int? GetTotal();

        protected virtual void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport)
        {
            mIndex = 0;
            Fields.Clear();
        }

        protected void AddDatasourceField(TDatasourceField aField)
        {
            Fields.Add(aField);
        }

        protected void FireLogEvent(TDatasourceLogLevelEnum aLevel, string aMessage)
        {
            LogEvent?.Invoke(aLevel, aMessage);
        }
    }
}
