/*
 * Holds four values as a fixed record with value equality. Equals compares all four fields,
 * including Date's time, while the hash comes from the formatted ToString key.
 */
using System;

namespace com.bratanix {
    public class Data {
        /// <summary>
        /// Only the constructor assigns these setters, so values stay fixed afterwards.
        /// </summary>
        public string Eafdss { get; private set; }
        public string Branch { get; private set; }
        public string Series { get; private set; }
        public DateTime Date { get; private set; }


        public Data(string Eafdss, string Branch, string Series, DateTime Date) {
            this.Eafdss = Eafdss;
            this.Branch = Branch;
            this.Series = Series;
            this.Date = Date;
        }

        public override bool Equals(object obj) {
            // Null or non-Data objects make Equals return false.
            Data d = obj as Data;
            if (d == null) {
                return false;
            }

            return this.Eafdss == d.Eafdss &&
                this.Branch == d.Branch &&
                this.Series == d.Series &&
                this.Date == d.Date;
        }

        public override int GetHashCode() {
            // ToString keeps only Date's day, so records differing only by time share a hash yet
            // stay unequal.
            return this.ToString().GetHashCode();
        }

        public override string ToString() {
            // Fields are padded to their widths (11, 4, 2) so keys stay fixed-width; Date is written as
            // ddMMyy, e.g. 5 March 2024 gives "050324".
            return string.Format("{0,11}{1,4}{2,2}{3}", this.Eafdss, this.Branch, this.Series, this.Date.ToString("ddMMyy"));
        }
    }
}
