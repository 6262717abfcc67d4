/*
 * Holds one product row of a summary: quantity, part number, description, product line, range,
 * master name and manufacturer. It raises change notifications through ObservableObject so bound
 * views refresh. Each setter goes through SetProperty, which stores the value and raises
 * PropertyChanged only when the new value differs from the stored one. Assigning the same value
 * again triggers no update.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace MellaLor.Model
{
    public class ProductSummaryItem : ObservableObject
    {
        private int _quantity;
        private string _partNumber;
        private string _description;
        private string _productLine;
        private string _range;
        private string _masterName;
        private string _manufacturer;

        public int Quantity
        {
            get => _quantity;
            set => SetProperty(ref _quantity, value);
        }

        public string PartNumber
        {
            get => _partNumber;
            set => SetProperty(ref _partNumber, value);
        }

        public string Description
        {
            get => _description;
            set => SetProperty(ref _description, value);
        }

        public string ProductLine
        {
            get => _productLine;
            set => SetProperty(ref _productLine, value);
        }

        public string Range
        {
            get => _range;
            set => SetProperty(ref _range, value);
        }

        public string MasterName
        {
            get => _masterName;
            set => SetProperty(ref _masterName, value);
        }

        public string Manufacturer
        {
            get => _manufacturer;
            set => SetProperty(ref _manufacturer, value);
        }
    }
}
