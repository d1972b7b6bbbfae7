/*
 * Selectable order position for the UI. The Reactive attribute has ReactiveUI.Fody weave change
 * notification into each property so bound views update.
 */
using System;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace Plugin.App.Models
{
    public class PositionEntity : ReactiveObject
    {
        [Reactive] public Guid Id { get; set; }

        [Reactive] public string Sku { get; set; }
        
        [Reactive] public string Name { get; set; }
        
        [Reactive] public int SelectedCount { get; set; }
        
        [Reactive] public bool IsSelected { get; set; }
        
        [Reactive] public bool CanSelect { get; set; }
    }
}
