/*
 * Stores hotkey bindings as text of the form key>action separated by semicolons, for example
 * "F8>now;F9>region". Parse keeps only entries whose action is known, and Join writes them back in
 * the same form. Name and Short turn an action into a long label and a short label, and they show
 * screen:N as monitor N+1.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuickCapture {

// 단축키 하나와 그 키가 하는 일.
class Bind {
  public string Key;
  public string Act;
  public bool Bad;
  /// <summary>
  /// A null key becomes empty text and a null action becomes "now".
  /// </summary>
  public Bind(string k, string a) { Key = k ?? ""; Act = a ?? "now"; }
}

// 단축키 목록을 "키>일;키>일" 글로 읽고 쓰며, 일의 이름을 보여 줌.
static class Binds {
  public const string DEFAULT = "Ctrl+R>now;Ctrl+Shift+R>region;Ctrl+Alt+R>repeat;Ctrl+Alt+C>click;Ctrl+Alt+K>letter";
  public const string LETTER = "C>now;R>region;W>window;A>all;Ctrl+Alt+K>letter";
  public const string FKEYS = "F8>now;F9>region;F10>window;Ctrl+Alt+K>letter";
  public const int MAX = 12;

  public static List<Bind> Parse(string s) {
    var list = new List<Bind>();
    if (string.IsNullOrEmpty(s)) return list;
    foreach (string part in s.Split(';')) {
      int gt = part.IndexOf('>');
      if (gt < 0) continue;
      // Only the first '>' splits an entry, so any further '>' stays in the action, which then
      // fails Known and is dropped.
      string act = part.Substring(gt + 1).Trim();
      if (!Known(act)) continue;
      list.Add(new Bind(part.Substring(0, gt).Trim(), act));
      // At most MAX (12) bindings are kept and later entries are ignored; duplicate keys are kept
      // as given.
      if (list.Count >= MAX) break;
    }
    return list;
  }

  public static string Join(List<Bind> l) { return string.Join(";", l.Select(b => b.Key + ">" + b.Act)); }

  static bool Known(string a) {
    int n;
    return a == "now" || a == "region" || a == "window" || a == "all" || a == "mouse" || a == "repeat" || a == "click" || a == "letter"
           || (a.StartsWith("screen:") && int.TryParse(a.Substring(7), out n) && n >= 0 && n < 16);
  }

  public static string Name(string a) {
    switch (a) {
      case "now": return "지금 캡처 (고른 화면)";
      case "region": return "영역 캡처 (끌어서)";
      case "window": return "지금 쓰는 창 캡처";
      case "all": return "모든 모니터 캡처";
      case "mouse": return "마우스 쪽 화면 캡처";
      case "repeat": return "연속 캡처 켜기·끄기";
      case "click": return "클릭 캡처 켜기·끄기";
      case "letter": return "한 글자 키 켜기·끄기";
    }
    int n;
    // The number is not range-checked here, so "screen:20" reads as monitor 21, and unknown
    // actions come back as their own text.
    if (a != null && a.StartsWith("screen:") && int.TryParse(a.Substring(7), out n)) return "모니터 " + (n + 1) + " 캡처";
    return a;
  }

  public static string Short(string a) {
    switch (a) {
      case "now": return "지금";
      case "region": return "영역";
      case "window": return "창";
      case "all": return "전체";
      case "mouse": return "마우스 쪽";
      case "repeat": return "연속";
      case "click": return "클릭";
      case "letter": return "켜기·끄기";
    }
    int n;
    if (a != null && a.StartsWith("screen:") && int.TryParse(a.Substring(7), out n)) return "모니터" + (n + 1);
    return a;
  }

  // 곧바로 한 장을 찍는 일인지
  public static bool IsShot(string a) {
    // Unlike Known, this accepts any action starting with screen: without checking the number.
    return a == "now" || a == "window" || a == "all" || a == "mouse" || (a != null && a.StartsWith("screen:"));
  }
}
}
