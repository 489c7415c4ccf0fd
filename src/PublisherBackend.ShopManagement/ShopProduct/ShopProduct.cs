using System;
using Newtonsoft.Json.Linq;
using PublisherBackend.Storage.Models.Shop;
using System.Collections.Generic;


namespace PublisherBackend.ShopManagement.ShopProduct;

    /// <summary>
    /// Full product view for management. It copies the storage entity's fields and takes images and
    /// type properties from the caller.
    /// </summary>
    public class ShopProduct
    {
        /// <summary>
        /// Идентификатор
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Дата создания записи в базе
        /// </summary>
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// Дата обновления записи в базе
        /// </summary>
        public DateTime UpdatedAt { get; set; }
        /// <summary>
        /// Порядок сортировки
        /// </summary>
        public int SortOrder { get; set; }

        /// <summary>
        /// Системный код
        /// </summary>
        public string Code { get; set; }

        /// <summary>
        /// Наименование
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Цена
        /// </summary>
        public long Price { get; set; }

        /// <summary>
        /// Код валюты
        /// </summary>
        public string Currency { get; set; }

        /// <summary>
        /// Дата начала торговли.
        /// Формат "yyyy-MM-ddTHH:mm".
        /// Null - торговля всегда
        /// </summary>
        public DateTime? StartedAt { get; set; }

        /// <summary>
        /// Дата окончания торговли.
        /// Формат "yyyy-MM-ddTHH:mm".
        /// Null - торговля без ограничения срока
        /// </summary>
        public DateTime? FinishedAt { get; set; }

        /// <summary>
        /// Описание
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Комментарий
        /// </summary>
        public string Hint { get; set; }

        /// <summary>
        /// Активность
        /// </summary>
        public bool IsActive { get; set; }

        /// <summary>
        /// Требуется доставка
        /// </summary>
        public bool IsDeliverable { get; set; }

        /// <summary>
        /// Доступное колличество в наличии
        /// </summary>
        public int? StockLimit { get; set; }

        /// <summary>
        /// Лимит доступного количистра продукта для одного клиента
        /// </summary>
        public int? OrdersPerCustomerLimit { get; set; }

        /// <summary>
        /// Список ссылок на изображения на сервере(загруженные, из памяти):
        /// ключ - ToLowerInvariant(ShopProductImageType)
        /// значение - содержимое:
        /// ключ - ToLowerInvariant(resolution)
        /// значение - ссылка на файл
        /// </summary>
        public Dictionary<string, ShopProductImage> Images { get; set; }

        /// <summary>
        /// Список ссылок на изображения на сервере(загруженные, из памяти) по локациям:
        /// ключ - ToLowerInvariant(locale)
        /// значение - Images
        /// </summary>
        public Dictionary<string, Dictionary<string, ShopProductImage>> ImagesForLocalization { get; set; }
        /// <summary>
        /// Разрешить автоаппрув заказа
        /// </summary>
        public bool AllowAutoApproveOrder { get; set; }
        /// <summary>
        /// Вид товара 
        /// </summary>
        public ProductType ProductType { get; set; }
        /// <summary>
        /// Доступность только для админа
        /// </summary>
        public bool OrderAvailableOnlyByAdmin { get; set; }

        /// <summary>
        /// Тип формы для доставки товара
        /// </summary>
        public FieldFormFillingType FieldFormFillingType { get; set; }
        /// <summary>
        /// Свойства по типу продукта
        /// </summary>
        public JObject Properties { get; set; }
        
        /// <summary>
        /// db must not be null, because its members are read straight away. The other three
        /// arguments may be null and are stored as passed.
        /// </summary>
        public ShopProduct(PublisherBackend.Storage.Models.Shop.ShopProduct db, Dictionary<string, ShopProductImage> images, Dictionary<string, Dictionary<string, ShopProductImage>> imagesForLocalization, JObject properties)
        {
            this.Id = db.Id;
            this.CreatedAt = db.CreatedAt;
            this.UpdatedAt = db.UpdatedAt;
            this.SortOrder = db.SortOrder;
            this.Code = db.Code;
            this.Name = db.Name;
            this.Price = db.Price;
            this.Currency = db.Currency;
            this.StartedAt = db.StartedAt;
            this.FinishedAt = db.FinishedAt;
            this.Description = db.Description;
            this.Hint = db.Hint;
            this.IsActive = db.IsActive;
            this.IsDeliverable = db.IsDeliverable;
            this.StockLimit = db.StockLimit;
            this.OrdersPerCustomerLimit = db.OrdersPerCustomerLimit;
            // Both dictionaries are kept by reference and not copied, so changing them afterwards
            // changes this object too. Keys are not lower-cased here. Callers must already key
            // them by ToLowerInvariant values, as the property comments require, or lookups will
            // miss.
            this.Images = images;
            this.ImagesForLocalization = imagesForLocalization;
            this.AllowAutoApproveOrder = db.AllowAutoApproveOrder;
            this.ProductType = db.ProductType;
            this.OrderAvailableOnlyByAdmin = db.OrderAvailableOnlyByAdmin;
            this.FieldFormFillingType = db.FieldFormFillingType;
            // Taken from the argument rather than from db, so it stays null if the caller passes
            // null.
            this.Properties = properties;
        }
    }
