/*
 * Holds one meter's selection outcome: its meter data, averaged statistics and a recommended
 * precision level, plus an optional manual override. The effective level is the override when one
 * is set, or else the recommendation. Qmax, the display names, the move-up and move-down flags and
 * the sort weight all derive from that effective level. Precision levels are serialized by name
 * through private string members, and GetSerializer builds a matching serializer.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Technolog.WinFormsCmn;
using Galsanor;
using Galsanor.VMachine;
using fastReport = FastReport;

namespace Technolog.Solnelix {
    [DataContract]
    public class SelectResult {
        Select ownerTest;
        public int rowId { get; internal set; }
        public bool btnUp, btnDown;

        [DataMember]
        public Select.MeterData meterData {
            get; protected set;
        }

        public int sn { get { return meterData.serialNo; } }
        public int DN { get { return meterData.DN; } }
        public Orifice orificeType { get { return meterData.orificeType; } }
        public TimeSpan totalTime { get { return meterData.totalObservationTime; } }
        public int Qmax { get { return meterData.currentQmax; } }
        
        public bool enabled { get;set; }

        public double? Kavg { get; }

        public double? sigKavg { get; }

        public double? sKavg { get; }

        public double? UsmAvg { get; }

        public double? sigUsm { get; }

        /// <summary>
        /// Serialized as the level's name; on read, PrecisionLevel.FromName restores the
        /// recommended level, so the level object itself needs no data contract.
        /// </summary>
        [DataMember]
        string _sr_recmdPrecLevelName { get { return recommendedGroup == null ? null : recommendedGroup.Name; }
            set { recommendedGroup = PrecisionLevel.FromName(value); } }

        public PrecisionLevel recommendedGroup {get; protected set;}
        
        public string recommendedGroupString
        {
            get
            {
                // A rejected meter has no Qmax, so only the lower-cased reject caption is shown.
                if (recommendedGroup == PrecisionLevel.Reject)
                    return PrecisionLevel.Reject.Caption.ToLower();
                return string.Format("{0}-{1}", recQmax, recommendedGroup.Caption);
            }
        }

        public SelectResult(Select owner, Select.MeterData md,
            double? _kavg, double? _sigKavg, double? _sk, double? _usmAvg, double? _sigUsm, PrecisionLevel recommendedGroup)
        {
            ownerTest = owner;
            meterData = md;
            this.Kavg = _kavg; this.sigKavg = _sigKavg; this.sKavg = _sk;
            this.UsmAvg = _usmAvg; this.sigUsm = _sigUsm;
            this.recommendedGroup = recommendedGroup;
        }
    
        
        
        public int? effQmax { get {  return getQmaxForClass(effectiveGroup)  ; } }
        public int? recQmax { get { return getQmaxForClass(recommendedGroup); } }
        
        /// <summary>
        /// GetQmaxes yields the half-scale and full-scale Qmax for the meter's DN, and the level's
        /// QScale picks one of them; any other scale gives null.
        /// </summary>
        int? getQmaxForClass(PrecisionLevel pcls)
        {
            int halfQm, fullQm;
            NORTATRA410TestSet.GetQmaxes(DN, out halfQm, out fullQm);
            if (pcls.QScale == QScale.Half) return halfQm;
            if (pcls.QScale == QScale.Full) return fullQm;
            return null;
        }

        /// <summary>
        /// Same name-based round trip as the recommended level, but for the manual override, which
        /// stays null when no override was made.
        /// </summary>
        [DataMember]
        string _sr_manualPrecLevelName
        {
            get { return manGroup == null ? null : manGroup.Name; }
            set { manGroup = PrecisionLevel.FromName(value); }
        }

        public PrecisionLevel manGroup { get; protected set; }
        public PrecisionLevel effectiveGroup
        {
            get { return manGroup ?? recommendedGroup; }
            // Assigning the recommended level clears the override, so manGroup is non-null only
            // when it differs from the recommendation.
            set { if (value == recommendedGroup) manGroup = null; else manGroup = value; }
        }
        /// <summary>
        /// Moving up is allowed only while the recommendation is better than the effective level,
        /// so an override can never rise above the recommendation.
        /// </summary>
        public bool canMoveUp { get { return recommendedGroup != PrecisionLevel.Reject && recommendedGroup.BetterThan(effectiveGroup); } }
        public bool canMoveDown { get { return effectiveGroup != PrecisionLevel.Reject; } }
        public string groupName
        {
            get
            {
                if (recommendedGroup == PrecisionLevel.Reject)
                    return string.Format("DN{0} {1}", DN, PrecisionLevel.Reject.Caption.ToLower());
                // Uses the effective level, not the recommended one, for both Qmax and caption.
                return string.Format("ЛГК410-{0}-{1}-{2}", DN, effQmax, effectiveGroup.Caption);
            }
        }

        public int grpWeight {
            get {
                // Packs orifice, DN and goodness into one sortable number. Example: Std orifice
                // (g3=2), DN 50, Goodness 3 gives 200000+5000+6 = 205006. Higher goodness gives a
                // lower g1.
                int g1 = 9 - effectiveGroup.Goodness;
                int g2 = DN * 100; int g3 = 0;
                if (meterData.orificeType == Orifice.Narrow) g3 = 1;
                else if (meterData.orificeType == Orifice.Std) g3 = 2;
                return g3 * 100000 + g2 + g1;
            }
        }
        
        [DataMember]
        public string result { get; set; }
        public bool setError { get; set; }

        public override string ToString() { return string.Format("adapter {0} sn {1}", meterData.adapter.name, sn); }
        public int printCount { get; set; }

        /// <summary>
        /// Known types let the serializer handle lists of SelectResult and the nested MeterData.
        /// </summary>
        public static DataContractSerializer GetSerializer() {
            List<Type> kt = new List<Type>();
            kt.Add(typeof(List<SelectResult>));
            kt.Add(typeof(Select.MeterData));
            return new DataContractSerializer(typeof(SelectResult), kt);
        }
    }

}
