/*
 * Contributes part of a partial MAUI content page to the UIMock namespace, adding only a private,
 * sealed, partial nested class with an empty parameterless constructor.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using SchoolPro.API.Models;
using SchoolPro.Model;
using SchoolPro.Core.API.Control;
using Syncfusion.Maui.PullToRefresh;
using SchoolPro.Core.API.Services.Interface;
using SchoolPro.Core.API.Socket;
using SchoolPro.BaseColor;
using SchoolPro.Core.API.Data;
using SchoolPro.API.GraphQLModels;
using SchoolPro.API.GraphQlQueries;
using SchoolPro.API.GraphQLResponseModels;
using System.Net.Http.Json;
using MauiDimensions = Microsoft.Maui.Graphics.Rect;
using SchoolPro.Views.Online.Event;
using SchoolPro.Views.Common;
using SchoolPro.Helper.Speed;
using SchoolPro.Model.TimeTable;
using SchoolPro.ViewModels;
using SchoolPro.Core;
using SchoolPro.Core.API.Models.Response;
using SchoolPro.Pages.BookOnline;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Runtime;
using SchoolPro.API.GraphQLInputModels;
using System.Net.Http;

namespace UIMock;

public partial class StaffHomePage : ContentPage
{
    private sealed partial class cs
    {
        /// <summary>
        /// The constructor is public, but since its class is private, only code inside
        /// StaffHomePage can call it; its body does nothing.
        /// </summary>
        public cs() { }
        
    }
}
