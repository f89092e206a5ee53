/*
 * Keeps shared static state with no logic: two lists that start empty and four string properties
 * that stay null until assigned.
 */
using ObneVio;
using TalbeNia;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

public class LandingData
{
    public static List<String> trland = new List<String>();
    public static List<String> tralldata = new List<String>();
    public static String LandingPage { get; set; }
    public static String Keywords { get; set; }
    public static String trans { get; set; }
    public static String oland { get; set; }
}
