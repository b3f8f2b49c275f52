/*
 * Holds an in-code table of country entries and turns each entry's two-letter code into a flag
 * glyph for display. Each entry pairs a display name, a two-letter code and an international dial
 * prefix. The static All list is built once, when the type initializes, and is exposed as an
 * IReadOnlyList, so every caller gets the same Country instances. Those instances cannot change
 * after construction because their properties are init-only. Flag is recomputed from Code on each
 * read through CodeToFlag, and ToString joins it with Name. Dial values repeat in the table:
 * Canada and United States both carry +1, and Kazakhstan and Russia both carry +7. A lookup by
 * prefix alone can therefore match more than one entry.
 */
using System.Collections.Generic;

namespace Madrasati.WPF.Views.Activation;

/// <summary>
/// Lightweight ISO-3166 country entry for a country picker. Carries a
/// 2-letter code (for flag rendering) plus the E.164 international dial
/// prefix.
/// </summary>
public sealed class Country
{
    /// <summary>
    /// Display name shown after the flag by ToString. It defaults to an empty string, so an entry
    /// built without a Name still yields a usable string rather than throwing when it is
    /// concatenated.
    /// </summary>
    public string Name { get; init; } = "";
    /// <summary>
    /// Code is the only input to Flag. A value that is not two letters, such as "SDN" or "S1",
    /// gives an empty Flag rather than an exception. Lower-case input such as "sd" is accepted
    /// because CodeToFlag upper-cases each character before range-checking it.
    /// </summary>
    public string Code { get; init; } = ""; // ISO 3166-1 alpha-2, e.g. "SD"
    /// <summary>
    /// Dial is kept as a string with its leading plus sign and is not parsed or validated here. It
    /// is not a unique key: several entries share the same prefix, so code mapping a prefix back to
    /// a country must pick among several matches.
    /// </summary>
    public string Dial { get; init; } = ""; // E.164 prefix, e.g. "+249"

    /// <summary>
    /// Unicode flag emoji derived from the ISO code. Returns an empty
    /// string when <see cref="Code"/> isn't exactly two A-Z characters.
    /// </summary>
    public string Flag => CodeToFlag(Code);

    /// <summary>
    /// Item controls that have no template or display path fall back to ToString, so this is the
    /// text a picker shows for an entry. Two spaces separate the glyph from the name, giving "🇸🇩
    /// Sudan" for Code "SD". When Flag is empty, the result starts with those two spaces followed
    /// by the name.
    /// </summary>
    public override string ToString() => Flag + "  " + Name;

    /// <summary>
    /// Converts a two-letter code into the pair of Unicode regional indicator symbols that form a
    /// flag. Each letter A to Z maps to the code points from U+1F1E6 upward in the same order.
    /// Whether the pair renders as a flag picture or as two separate letter symbols depends on the
    /// font and platform drawing the text. The method never throws for bad input; every rejected
    /// case returns an empty string.
    /// </summary>
    private static string CodeToFlag(string code)
    {
        // The null check matters because an init accessor can still assign null despite the
        // empty-string default. The exact-length test rejects both short codes and three-letter
        // forms before any indexing happens, so code[0] and code[1] are always in range below.
        if (string.IsNullOrEmpty(code) || code.Length != 2) return "";
        // Subtracting 'A' turns the letter into a zero-based alphabet offset, so 'S' becomes 18.
        // The invariant upper-casing keeps the result independent of the current culture, so a
        // lower-case 'i' still maps to 'I' and offset 8 under any system locale.
        int a = char.ToUpperInvariant(code[0]) - 'A';
        // Same offset calculation for the second letter: 'D' becomes 3, and a lower-case 'd' gives
        // the same 3 because it is upper-cased first.
        int b = char.ToUpperInvariant(code[1]) - 'A';
        // Only offsets 0 to 25, meaning plain ASCII A to Z, are allowed through. A digit such as
        // '1' gives 49 minus 65, which is -16 and is rejected. A character past 'Z', such as '[',
        // gives 26 and is also rejected. Without this check, ConvertFromUtf32 would be handed code
        // points outside the regional indicator block, producing unrelated symbols.
        if (a < 0 || a > 25 || b < 0 || b > 25) return "";
        // Each call returns a surrogate pair, because the code points lie above U+FFFF, so the
        // flag string is four UTF-16 chars long. For "SD", offset 18 gives 0x1F1E6 + 0x12 =
        // U+1F1F8 and offset 3 gives U+1F1E9.
        return char.ConvertFromUtf32(0x1F1E6 + a) + char.ConvertFromUtf32(0x1F1E6 + b);
    }

    /// <summary>
    /// Fixed list of 199 countries and territories, sorted alphabetically
    /// by name.
    /// </summary>
    public static IReadOnlyList<Country> All { get; } = new Country[]
    {
        new() { Name = "Afghanistan",                Code = "AF", Dial = "+93"   },
        new() { Name = "Albania",                    Code = "AL", Dial = "+355"  },
        new() { Name = "Algeria",                    Code = "DZ", Dial = "+213"  },
        new() { Name = "Andorra",                    Code = "AD", Dial = "+376"  },
        new() { Name = "Angola",                     Code = "AO", Dial = "+244"  },
        new() { Name = "Antigua and Barbuda",        Code = "AG", Dial = "+1268" },
        new() { Name = "Argentina",                  Code = "AR", Dial = "+54"   },
        new() { Name = "Armenia",                    Code = "AM", Dial = "+374"  },
        new() { Name = "Australia",                  Code = "AU", Dial = "+61"   },
        new() { Name = "Austria",                    Code = "AT", Dial = "+43"   },
        new() { Name = "Azerbaijan",                 Code = "AZ", Dial = "+994"  },
        new() { Name = "Bahamas",                    Code = "BS", Dial = "+1242" },
        new() { Name = "Bahrain",                    Code = "BH", Dial = "+973"  },
        new() { Name = "Bangladesh",                 Code = "BD", Dial = "+880"  },
        new() { Name = "Barbados",                   Code = "BB", Dial = "+1246" },
        new() { Name = "Belarus",                    Code = "BY", Dial = "+375"  },
        new() { Name = "Belgium",                    Code = "BE", Dial = "+32"   },
        new() { Name = "Belize",                     Code = "BZ", Dial = "+501"  },
        new() { Name = "Benin",                      Code = "BJ", Dial = "+229"  },
        new() { Name = "Bhutan",                     Code = "BT", Dial = "+975"  },
        new() { Name = "Bolivia",                    Code = "BO", Dial = "+591"  },
        new() { Name = "Bosnia and Herzegovina",     Code = "BA", Dial = "+387"  },
        new() { Name = "Botswana",                   Code = "BW", Dial = "+267"  },
        new() { Name = "Brazil",                     Code = "BR", Dial = "+55"   },
        new() { Name = "Brunei",                     Code = "BN", Dial = "+673"  },
        new() { Name = "Bulgaria",                   Code = "BG", Dial = "+359"  },
        new() { Name = "Burkina Faso",               Code = "BF", Dial = "+226"  },
        new() { Name = "Burundi",                    Code = "BI", Dial = "+257"  },
        new() { Name = "Cabo Verde",                 Code = "CV", Dial = "+238"  },
        new() { Name = "Cambodia",                   Code = "KH", Dial = "+855"  },
        new() { Name = "Cameroon",                   Code = "CM", Dial = "+237"  },
        new() { Name = "Canada",                     Code = "CA", Dial = "+1"    },
        new() { Name = "Central African Republic",  Code = "CF", Dial = "+236"  },
        new() { Name = "Chad",                       Code = "TD", Dial = "+235"  },
        new() { Name = "Chile",                      Code = "CL", Dial = "+56"   },
        new() { Name = "China",                      Code = "CN", Dial = "+86"   },
        new() { Name = "Colombia",                   Code = "CO", Dial = "+57"   },
        new() { Name = "Comoros",                    Code = "KM", Dial = "+269"  },
        new() { Name = "Congo (Brazzaville)",        Code = "CG", Dial = "+242"  },
        new() { Name = "Congo (Kinshasa)",           Code = "CD", Dial = "+243"  },
        new() { Name = "Costa Rica",                 Code = "CR", Dial = "+506"  },
        new() { Name = "Côte d'Ivoire",              Code = "CI", Dial = "+225"  },
        new() { Name = "Croatia",                    Code = "HR", Dial = "+385"  },
        new() { Name = "Cuba",                       Code = "CU", Dial = "+53"   },
        new() { Name = "Cyprus",                     Code = "CY", Dial = "+357"  },
        new() { Name = "Czechia",                    Code = "CZ", Dial = "+420"  },
        new() { Name = "Denmark",                    Code = "DK", Dial = "+45"   },
        new() { Name = "Djibouti",                   Code = "DJ", Dial = "+253"  },
        new() { Name = "Dominica",                   Code = "DM", Dial = "+1767" },
        new() { Name = "Dominican Republic",         Code = "DO", Dial = "+1809" },
        new() { Name = "Ecuador",                    Code = "EC", Dial = "+593"  },
        new() { Name = "Egypt",                      Code = "EG", Dial = "+20"   },
        new() { Name = "El Salvador",                Code = "SV", Dial = "+503"  },
        new() { Name = "Equatorial Guinea",          Code = "GQ", Dial = "+240"  },
        new() { Name = "Eritrea",                    Code = "ER", Dial = "+291"  },
        new() { Name = "Estonia",                    Code = "EE", Dial = "+372"  },
        new() { Name = "Eswatini",                   Code = "SZ", Dial = "+268"  },
        new() { Name = "Ethiopia",                   Code = "ET", Dial = "+251"  },
        new() { Name = "Fiji",                       Code = "FJ", Dial = "+679"  },
        new() { Name = "Finland",                    Code = "FI", Dial = "+358"  },
        new() { Name = "France",                     Code = "FR", Dial = "+33"   },
        new() { Name = "Gabon",                      Code = "GA", Dial = "+241"  },
        new() { Name = "Gambia",                     Code = "GM", Dial = "+220"  },
        new() { Name = "Georgia",                    Code = "GE", Dial = "+995"  },
        new() { Name = "Germany",                    Code = "DE", Dial = "+49"   },
        new() { Name = "Ghana",                      Code = "GH", Dial = "+233"  },
        new() { Name = "Greece",                     Code = "GR", Dial = "+30"   },
        new() { Name = "Grenada",                    Code = "GD", Dial = "+1473" },
        new() { Name = "Guatemala",                  Code = "GT", Dial = "+502"  },
        new() { Name = "Guinea",                     Code = "GN", Dial = "+224"  },
        new() { Name = "Guinea-Bissau",              Code = "GW", Dial = "+245"  },
        new() { Name = "Guyana",                     Code = "GY", Dial = "+592"  },
        new() { Name = "Haiti",                      Code = "HT", Dial = "+509"  },
        new() { Name = "Honduras",                   Code = "HN", Dial = "+504"  },
        new() { Name = "Hong Kong",                  Code = "HK", Dial = "+852"  },
        new() { Name = "Hungary",                    Code = "HU", Dial = "+36"   },
        new() { Name = "Iceland",                    Code = "IS", Dial = "+354"  },
        new() { Name = "India",                      Code = "IN", Dial = "+91"   },
        new() { Name = "Indonesia",                  Code = "ID", Dial = "+62"   },
        new() { Name = "Iran",                       Code = "IR", Dial = "+98"   },
        new() { Name = "Iraq",                       Code = "IQ", Dial = "+964"  },
        new() { Name = "Ireland",                    Code = "IE", Dial = "+353"  },
        new() { Name = "Israel",                     Code = "IL", Dial = "+972"  },
        new() { Name = "Italy",                      Code = "IT", Dial = "+39"   },
        new() { Name = "Jamaica",                    Code = "JM", Dial = "+1876" },
        new() { Name = "Japan",                      Code = "JP", Dial = "+81"   },
        new() { Name = "Jordan",                     Code = "JO", Dial = "+962"  },
        new() { Name = "Kazakhstan",                 Code = "KZ", Dial = "+7"    },
        new() { Name = "Kenya",                      Code = "KE", Dial = "+254"  },
        new() { Name = "Kiribati",                   Code = "KI", Dial = "+686"  },
        new() { Name = "Kosovo",                     Code = "XK", Dial = "+383"  },
        new() { Name = "Kuwait",                     Code = "KW", Dial = "+965"  },
        new() { Name = "Kyrgyzstan",                 Code = "KG", Dial = "+996"  },
        new() { Name = "Laos",                       Code = "LA", Dial = "+856"  },
        new() { Name = "Latvia",                     Code = "LV", Dial = "+371"  },
        new() { Name = "Lebanon",                    Code = "LB", Dial = "+961"  },
        new() { Name = "Lesotho",                    Code = "LS", Dial = "+266"  },
        new() { Name = "Liberia",                    Code = "LR", Dial = "+231"  },
        new() { Name = "Libya",                      Code = "LY", Dial = "+218"  },
        new() { Name = "Liechtenstein",              Code = "LI", Dial = "+423"  },
        new() { Name = "Lithuania",                  Code = "LT", Dial = "+370"  },
        new() { Name = "Luxembourg",                 Code = "LU", Dial = "+352"  },
        new() { Name = "Macau",                      Code = "MO", Dial = "+853"  },
        new() { Name = "Madagascar",                 Code = "MG", Dial = "+261"  },
        new() { Name = "Malawi",                     Code = "MW", Dial = "+265"  },
        new() { Name = "Malaysia",                   Code = "MY", Dial = "+60"   },
        new() { Name = "Maldives",                   Code = "MV", Dial = "+960"  },
        new() { Name = "Mali",                       Code = "ML", Dial = "+223"  },
        new() { Name = "Malta",                      Code = "MT", Dial = "+356"  },
        new() { Name = "Marshall Islands",           Code = "MH", Dial = "+692"  },
        new() { Name = "Mauritania",                 Code = "MR", Dial = "+222"  },
        new() { Name = "Mauritius",                  Code = "MU", Dial = "+230"  },
        new() { Name = "Mexico",                     Code = "MX", Dial = "+52"   },
        new() { Name = "Micronesia",                 Code = "FM", Dial = "+691"  },
        new() { Name = "Moldova",                    Code = "MD", Dial = "+373"  },
        new() { Name = "Monaco",                     Code = "MC", Dial = "+377"  },
        new() { Name = "Mongolia",                   Code = "MN", Dial = "+976"  },
        new() { Name = "Montenegro",                 Code = "ME", Dial = "+382"  },
        new() { Name = "Morocco",                    Code = "MA", Dial = "+212"  },
        new() { Name = "Mozambique",                 Code = "MZ", Dial = "+258"  },
        new() { Name = "Myanmar",                    Code = "MM", Dial = "+95"   },
        new() { Name = "Namibia",                    Code = "NA", Dial = "+264"  },
        new() { Name = "Nauru",                      Code = "NR", Dial = "+674"  },
        new() { Name = "Nepal",                      Code = "NP", Dial = "+977"  },
        new() { Name = "Netherlands",                Code = "NL", Dial = "+31"   },
        new() { Name = "New Zealand",                Code = "NZ", Dial = "+64"   },
        new() { Name = "Nicaragua",                  Code = "NI", Dial = "+505"  },
        new() { Name = "Niger",                      Code = "NE", Dial = "+227"  },
        new() { Name = "Nigeria",                    Code = "NG", Dial = "+234"  },
        new() { Name = "North Korea",                Code = "KP", Dial = "+850"  },
        new() { Name = "North Macedonia",            Code = "MK", Dial = "+389"  },
        new() { Name = "Norway",                     Code = "NO", Dial = "+47"   },
        new() { Name = "Oman",                       Code = "OM", Dial = "+968"  },
        new() { Name = "Pakistan",                   Code = "PK", Dial = "+92"   },
        new() { Name = "Palau",                      Code = "PW", Dial = "+680"  },
        new() { Name = "Palestine",                  Code = "PS", Dial = "+970"  },
        new() { Name = "Panama",                     Code = "PA", Dial = "+507"  },
        new() { Name = "Papua New Guinea",           Code = "PG", Dial = "+675"  },
        new() { Name = "Paraguay",                   Code = "PY", Dial = "+595"  },
        new() { Name = "Peru",                       Code = "PE", Dial = "+51"   },
        new() { Name = "Philippines",                Code = "PH", Dial = "+63"   },
        new() { Name = "Poland",                     Code = "PL", Dial = "+48"   },
        new() { Name = "Portugal",                   Code = "PT", Dial = "+351"  },
        new() { Name = "Qatar",                      Code = "QA", Dial = "+974"  },
        new() { Name = "Romania",                    Code = "RO", Dial = "+40"   },
        new() { Name = "Russia",                     Code = "RU", Dial = "+7"    },
        new() { Name = "Rwanda",                     Code = "RW", Dial = "+250"  },
        new() { Name = "Saint Kitts and Nevis",      Code = "KN", Dial = "+1869" },
        new() { Name = "Saint Lucia",                Code = "LC", Dial = "+1758" },
        new() { Name = "Saint Vincent and the Grenadines", Code = "VC", Dial = "+1784" },
        new() { Name = "Samoa",                      Code = "WS", Dial = "+685"  },
        new() { Name = "San Marino",                 Code = "SM", Dial = "+378"  },
        new() { Name = "São Tomé and Príncipe",      Code = "ST", Dial = "+239"  },
        new() { Name = "Saudi Arabia",               Code = "SA", Dial = "+966"  },
        new() { Name = "Senegal",                    Code = "SN", Dial = "+221"  },
        new() { Name = "Serbia",                     Code = "RS", Dial = "+381"  },
        new() { Name = "Seychelles",                 Code = "SC", Dial = "+248"  },
        new() { Name = "Sierra Leone",               Code = "SL", Dial = "+232"  },
        new() { Name = "Singapore",                  Code = "SG", Dial = "+65"   },
        new() { Name = "Slovakia",                   Code = "SK", Dial = "+421"  },
        new() { Name = "Slovenia",                   Code = "SI", Dial = "+386"  },
        new() { Name = "Solomon Islands",            Code = "SB", Dial = "+677"  },
        new() { Name = "Somalia",                    Code = "SO", Dial = "+252"  },
        new() { Name = "South Africa",               Code = "ZA", Dial = "+27"   },
        new() { Name = "South Korea",                Code = "KR", Dial = "+82"   },
        new() { Name = "South Sudan",                Code = "SS", Dial = "+211"  },
        new() { Name = "Spain",                      Code = "ES", Dial = "+34"   },
        new() { Name = "Sri Lanka",                  Code = "LK", Dial = "+94"   },
        new() { Name = "Sudan",                      Code = "SD", Dial = "+249"  },
        new() { Name = "Suriname",                   Code = "SR", Dial = "+597"  },
        new() { Name = "Sweden",                     Code = "SE", Dial = "+46"   },
        new() { Name = "Switzerland",                Code = "CH", Dial = "+41"   },
        new() { Name = "Syria",                      Code = "SY", Dial = "+963"  },
        new() { Name = "Taiwan",                     Code = "TW", Dial = "+886"  },
        new() { Name = "Tajikistan",                 Code = "TJ", Dial = "+992"  },
        new() { Name = "Tanzania",                   Code = "TZ", Dial = "+255"  },
        new() { Name = "Thailand",                   Code = "TH", Dial = "+66"   },
        new() { Name = "Timor-Leste",                Code = "TL", Dial = "+670"  },
        new() { Name = "Togo",                       Code = "TG", Dial = "+228"  },
        new() { Name = "Tonga",                      Code = "TO", Dial = "+676"  },
        new() { Name = "Trinidad and Tobago",        Code = "TT", Dial = "+1868" },
        new() { Name = "Tunisia",                    Code = "TN", Dial = "+216"  },
        new() { Name = "Türkiye",                    Code = "TR", Dial = "+90"   },
        new() { Name = "Turkmenistan",               Code = "TM", Dial = "+993"  },
        new() { Name = "Tuvalu",                     Code = "TV", Dial = "+688"  },
        new() { Name = "Uganda",                     Code = "UG", Dial = "+256"  },
        new() { Name = "Ukraine",                    Code = "UA", Dial = "+380"  },
        new() { Name = "United Arab Emirates",       Code = "AE", Dial = "+971"  },
        new() { Name = "United Kingdom",             Code = "GB", Dial = "+44"   },
        new() { Name = "United States",              Code = "US", Dial = "+1"    },
        new() { Name = "Uruguay",                    Code = "UY", Dial = "+598"  },
        new() { Name = "Uzbekistan",                 Code = "UZ", Dial = "+998"  },
        new() { Name = "Vanuatu",                    Code = "VU", Dial = "+678"  },
        new() { Name = "Vatican City",               Code = "VA", Dial = "+379"  },
        new() { Name = "Venezuela",                  Code = "VE", Dial = "+58"   },
        new() { Name = "Vietnam",                    Code = "VN", Dial = "+84"   },
        new() { Name = "Yemen",                      Code = "YE", Dial = "+967"  },
        new() { Name = "Zambia",                     Code = "ZM", Dial = "+260"  },
        new() { Name = "Zimbabwe",                   Code = "ZW", Dial = "+263"  },
    };
}
