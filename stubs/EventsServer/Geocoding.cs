// Stand-in for the events server (README, "Stand-ins"): geocoding from a small gazetteer,
// data/gazetteer.json (the places and cities the seed names, with their coordinates). An address
// is found as a whole, else by the last city of the gazetteer it names; an unknown one gives
// nothing, as a geocoder does. GET /geocoding?address= answers the Xamarin.Essentials stand-in.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace EventsServer
{
    public partial class Store
    {
        public Dictionary<string, double[]> Gazetteer;

        /// <summary>[latitude, longitude] of the address, or of the last gazetteer city it names; null when unknown.</summary>
        public double[] Geocode(string address)
        {
            if (Gazetteer.TryGetValue((address ?? "").Trim(), out var place)) return place;
            return Regex.Split(address ?? "", @"[\s,]+").Reverse().Select(w => Gazetteer.GetValueOrDefault(w)).FirstOrDefault(c => c != null);
        }

        /// <summary>A card saved without coordinates gets those of its address.</summary>
        public void Locate(JsonObject card)
        {
            if (((double?)card["Latitude"] ?? 0) == 0 && ((double?)card["Longitude"] ?? 0) == 0 && Geocode((string)card["Address"]) is double[] c)
            {
                card["Latitude"] = c[0];
                card["Longitude"] = c[1];
            }
        }
    }

    public static class Geocoder
    {
        public static void Map(WebApplication app, Store store) =>
            app.MapGet("/geocoding", (string address) =>
                Results.Json(store.Geocode(address) is double[] c ? new object[] { new { Latitude = c[0], Longitude = c[1] } } : new object[0]));
    }
}
