/*
 * Defines a closed set of precision levels as static instances, each of which registers itself by
 * name in a shared dictionary when it is constructed. Levels can be looked up by name or by a
 * meter number combined with a flow scale. They are ranked by Goodness, and only levels of the
 * same orifice type may be compared. GradeUp and GradeDown step to the level whose Goodness is one
 * higher or one lower.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace Technolog.Solnelix {
  public class PrecisionLevel {

    // уровни качества для сравнения между собой
    public readonly int Goodness;
    //number in met term
    public int MeterUTnum;

    // внутреннее имя и заголовок уровня точности
    public readonly string Name;
    public readonly string Caption;
    public readonly string Description;

    public readonly QScale QScale;

    public readonly Orifice OrificeType;

    /// <summary>
    /// Static initializers run in textual order, so this must stay above the instances. Add throws
    /// on a duplicate key, so each Name must be unique.
    /// </summary>
    private static Dictionary<string, PrecisionLevel> plDict = new Dictionary<string, PrecisionLevel>();

    public static readonly PrecisionLevel
      Undefined = new PrecisionLevel(-1, Orifice.Undefined, "Undefined", "*", 0, QScale.Undefined, "?"),
      Reject = new PrecisionLevel(0, Orifice.Undefined, "Reject", "Брак" , -1, QScale.Undefined, "брак"),

      AI =  new PrecisionLevel(5, Orifice.Std, "AI" , "AI", 3, QScale.Full, "уровень точности AI"),
      AII = new PrecisionLevel(4, Orifice.Std, "AII", "AII",4, QScale.Full, "уровень точности AII"),
      HII = new PrecisionLevel(3, Orifice.Std, "HII", "II", 2, QScale.Half, "1/2 Qmax, уровень точности II"),
      I =   new PrecisionLevel(2, Orifice.Std, "I"  , "I" , 1, QScale.Full, "уровень точности I"),
      II =  new PrecisionLevel(1, Orifice.Std, "II" , "II", 2, QScale.Full, "уровень точности II"),

      HAI = new PrecisionLevel(3, Orifice.Narrow, "HAI", "AI", 3, QScale.Half, "1/2 Qmax, уровень точности AI"),
      HAII =new PrecisionLevel(2, Orifice.Narrow, "HAII", "AII",4, QScale.Half, "1/2 Qmax, уровень точности AII"),
      HI =  new PrecisionLevel(1, Orifice.Narrow, "HI", "I" , 1, QScale.Half, "1/2 Qmax, уровень точности I");
      

    /// <summary>
    /// Because the constructor is private, the static fields are the only instances, and the ==
    /// checks elsewhere compare references.
    /// </summary>
    private PrecisionLevel(int goodness, Orifice orifType, string name, string caption, int mtrUtValue,
                           QScale maxQType, string description)
    {
      Goodness = goodness;
      MeterUTnum = mtrUtValue;
      OrificeType = orifType;
      Name = name;
      Caption = caption;
      Description = description;
      QScale = maxQType;
      plDict.Add(name, this);
    }

    public static IEnumerable<PrecisionLevel> AllLevels {
      // Reject stays in this sequence; only Undefined is excluded.
      get { return plDict.Values.Where(x => x != Undefined); }
    }

    public static PrecisionLevel FromName(string utName) {
      if (String.IsNullOrEmpty(utName))
        return null;

      // A non-empty name that is not registered throws KeyNotFoundException instead of returning
      // null.
      return plDict[utName];
    }


    public static PrecisionLevel FromMeterUT(int? meterUt, QScale maxQ) {
      if (!meterUt.HasValue || maxQ == QScale.NotMeasured) 
        return PrecisionLevel.Undefined;

      // Any scale other than Full selects the half-scale variant, e.g. meterUt 3 with QScale.Half
      // gives HAI. Values outside 1..4 fall through to the throw.
      switch (meterUt.Value) {
        case 1:
          if (maxQ != QScale.Full)
            return HI;
          return I;
        case 2:
          if (maxQ != QScale.Full)
            return HII;
          return II;
        case 3:
          if (maxQ != QScale.Full)
            return HAI;
          return AI;
        case 4:
          if (maxQ != QScale.Full)
            return HAII;
          return AII;
      }
      throw new Exception($"недопустимое значение УТ={meterUt.Value} / maxQ={maxQ}");
    }

    public bool BetterThan(PrecisionLevel other) {
      if (this == Undefined || this == Reject)
        return false;
      // Reject has an undefined orifice, so it can be compared with either kind, and its Goodness
      // of 0 loses to every defined level.
      if (OrificeType != Orifice.Undefined 
        && other.OrificeType != Orifice.Undefined 
        && OrificeType != other.OrificeType)
        throw new Exception("УТ стандарного и зауженного расходомеров не могут сравниваться");
      return Goodness > other.Goodness; 
    }


    internal PrecisionLevel GradeUp(Orifice meterOrificeType) {
      if (this == Undefined)
        throw new Exception("невозможно повысить уровень точности \"" + Caption + "\"");
      // The filter uses the argument, not this level's own orifice type. For example, I (2, Std)
      // with Std gives HII (3), and AI (5) finds nothing and throws.
      var res = plDict.Values
        .Where(x => x.OrificeType == meterOrificeType)
        .ToArray()
        .SingleOrDefault(x => x.Goodness == Goodness + 1);
      if (res == null)
        throw new Exception("внутренняя ошибка повышения уровня точности - уже максимальный уровень");
      return res;
    }

    internal PrecisionLevel GradeDown() {
      if (this == Reject || this == Undefined)
        throw new Exception("невозможно понизить уровень точности \"" + Caption + "\"");
      // Including undefined-orifice levels lets the lowest level step down to Reject, e.g. II (1)
      // gives Reject (0).
      var res = plDict.Values
        .Where(x => x.OrificeType == OrificeType || x.OrificeType == Orifice.Undefined)
        .ToArray()
        .SingleOrDefault(x => x.Goodness == Goodness-1);
      if (res == null)
        throw new Exception("внутренняя ошибка понижения уровня точности");
      return res;
    }

    public override string ToString() {
      return string.Format("{0} ({1})", Name, OrificeType);
    }

  }



}
