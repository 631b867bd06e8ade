/*
 * Builds one fixture that wires the retail repositories and data services over a single scratch
 * database and hands out fresh management view models over them. The tests then drive catalogue,
 * import, partner, voucher, debt and staff workflows end to end through those view models and
 * services. RetailManagementTests takes the fixture through IClassFixture, so every test in the
 * class works on the same database. For that reason each test creates its own uniquely named
 * categories, units, groups and users and looks them up by name. Dialogs are answered by handlers
 * that are subscribed to the view models' request events before the command that raises them runs.
 */
using System.Xml.Linq;
using ClosedXML.Excel;
using Microsoft.Win32;
using WelmeDex.Core.Models;
using WelmeDex.Core.Security;
using WelmeDex.Desktop.Services;
using WelmeDex.Desktop.ViewModels;
using WelmeDex.Infrastructure.Repositories;
using WelmeDex.Tests;

namespace WelmeDex.Retail.Tests;

/// <summary>The retail services on one new database, joined as MainViewModel joins them.</summary>
public sealed class RetailDatabase : IDisposable
{
    /// <summary>
    /// Scratch is set by its property initializer, which runs before this constructor body, so its
    /// factory is ready here. Stock receives the same Products, Variants and Debts instances
    /// exposed below, so writes through any of them are seen by stock vouchers.
    /// </summary>
    public RetailDatabase()
    {
        var factory = Scratch.Factory;
        Products = new RetailProductRepository(new ProductRepository(factory), factory);
        Variants = new ProductVariantDataService(factory);
        Users = new UserRepository(factory);
        Customers = new CustomerDataService(factory);
        Suppliers = new SupplierDataService(factory);
        Debts = new RetailDebtDataService(factory);
        Stock = new RetailStockDataService(factory, Products, Variants, new RetailFifoCostService(factory), Debts);
    }

    public ScratchDatabase Scratch { get; } = new();
    public RetailProductRepository Products { get; }
    public ProductVariantDataService Variants { get; }
    public UserRepository Users { get; }
    public CustomerDataService Customers { get; }
    public SupplierDataService Suppliers { get; }
    public RetailDebtDataService Debts { get; }
    public RetailStockDataService Stock { get; }

    /// <summary>
    /// Each call builds a new view model over the shared services, so selections start fresh while
    /// the stored data carries over.
    /// </summary>
    public ManagementViewModel Management() => new(Products, Users, Customers, Suppliers, Debts, Variants);

    /// <summary>
    /// xUnit disposes a class fixture once, after the last test of the class, and this tears down
    /// the shared database.
    /// </summary>
    public void Dispose() => Scratch.Dispose();
}

/// <summary>Catalogue, partners, debts, stock and staff through the management and inventory view models.</summary>
public sealed class RetailManagementTests(RetailDatabase db) : IClassFixture<RetailDatabase>
{
    [Fact]
    public void CategoryAndColourSizeProductAreCreatedEditedAndDeleted()
    {
        var management = db.Management();
        management.ShowCatalogMenuCommand.Execute(null);
        // The handler names and saves the category editor that AddCategoryCommand raises, so it
        // has to be attached before the command runs.
        management.Categories.EditRequested += category => { category.Name = "Áo thun"; category.SaveCommand.Execute(null); };
        management.AddCategoryCommand.Execute(null);
        var categoryNode = management.CatalogTree.Single(node => node.Name == "Áo thun");

        ProductEditViewModel? editor = null;
        // This handler stays attached, so the later EditProductCommand also lands here and
        // reassigns editor to the editor for the existing product.
        management.Products.EditRequested += vm => editor = vm;
        management.AddProductCommand.Execute(null);
        // AddUnitCommand raises UnitEditRequested, so the unit is named, saved and closed before
        // the product fields are filled in.
        editor!.UnitEditRequested += unit => { unit.Name = "Cái"; unit.SaveUnitCommand.Execute(null); unit.DoneCommand.Execute(null); };
        editor.AddUnitCommand.Execute(null);
        editor.Name = "Áo polo";
        editor.SelectedCategory = editor.Categories.Single(category => category.Name == "Áo thun");
        editor.HasVariants = true;
        // The builder takes the colour values first and then switches to the size attribute, so
        // two colours by two sizes give four variants when applied.
        editor.VariantBuilderRequested += builder =>
        {
            foreach (var color in new[] { "Đỏ", "Xanh" }) { builder.NewValue = color; builder.AddValueCommand.Execute(null); }
            builder.SelectSizeCommand.Execute(null);
            foreach (var size in new[] { "M", "L" }) { builder.NewValue = size; builder.AddValueCommand.Execute(null); }
            builder.ApplyCommand.Execute(null);
        };
        editor.OpenVariantBuilderCommand.Execute(null);
        editor.SaveCommand.Execute(null);
        // An empty ErrorMessage shows that the save passed validation.
        Assert.Equal(string.Empty, editor.ErrorMessage);

        var product = management.FilteredCatalogProducts.Single(node => node.Product.Name == "Áo polo");
        var code = product.ProductCode;
        // Each SKU is the product code, then the colour upper-cased without diacritics, then the
        // size: for code C, red and L give CDOL. The list is sorted, so creation order does not
        // matter.
        Assert.Equal(
            [code + "DOL", code + "DOM", code + "XANHL", code + "XANHM"],
            db.Variants.GetVariants(product.Product.ExternalId).Select(variant => variant.Sku).Order());

        // Reopening the product has to load HasVariants from the stored variants, and removing one
        // of the four leaves three after the save.
        management.EditProductCommand.Execute(product);
        Assert.True(editor.HasVariants);
        editor.Name = "Áo polo nam";
        editor.RemoveVariantCommand.Execute(editor.Variants.Single(variant => variant.Attr1Value == "Xanh" && variant.Attr2Value == "L"));
        editor.SaveCommand.Execute(null);
        product = management.FilteredCatalogProducts.Single(node => node.Product.Name == "Áo polo nam");
        Assert.Equal(3, db.Variants.GetVariants(product.Product.ExternalId).Count);

        management.SelectedCatalogNode = management.CatalogTree.Single(node => node.Name == "Áo thun");
        // The first delete is refused because the category still holds the product, and once the
        // product is deleted the same delete succeeds.
        management.DeleteSelectedCatalogItemCommand.Execute(null);
        Assert.Equal("Danh mục còn sản phẩm, không thể xóa.", management.CatalogErrorMessage);
        management.DeleteProductCommand.Execute(product);
        management.SelectedCatalogNode = management.CatalogTree.Single(node => node.Name == "Áo thun");
        management.DeleteSelectedCatalogItemCommand.Execute(null);
        Assert.DoesNotContain(management.CatalogTree, node => node.Name == categoryNode.Name);
    }

    [Fact]
    public void ProductWithoutVariantsIsEditedOnItsOwnDefaultVariant()
    {
        var management = db.Management();
        management.ShowCatalogMenuCommand.Execute(null);
        db.Products.AddCategory(new ProductCategory { Name = "Phụ kiện" });
        db.Products.AddUnit(new ProductUnit { Name = "Chiếc" });
        ProductEditViewModel? editor = null;
        management.Products.EditRequested += vm => editor = vm;
        management.AddProductCommand.Execute(null);
        editor!.Name = "Mũ lưỡi trai";
        editor.SelectedCategory = editor.Categories.Single(category => category.Name == "Phụ kiện");
        editor.SaveCommand.Execute(null);
        // The product is saved without variants, yet it gets a default variant, and that variant's
        // id is kept to compare after the edit.
        var product = management.CatalogTree[0].Products.Single(node => node.Product.Name == "Mũ lưỡi trai").Product;
        var variant = db.Variants.GetDefaultVariant(product.ExternalId)!;

        management.Products.EditCommand.Execute(product);
        editor.Name = "Mũ lưỡi trai đen";
        editor.SaveCommand.Execute(null);

        Assert.Equal(string.Empty, editor.ErrorMessage);
        // Editing a product without variants has to reuse its default variant, so exactly one
        // variant remains and it has the same id.
        Assert.Equal(variant.Id, Assert.Single(db.Variants.GetVariants(product.ExternalId)).Id);
    }

    [Fact]
    public void ProductsAreImportedFromAnExcelFile()
    {
        // A unique name in the temp folder keeps runs apart, and the file is deleted as soon as
        // the import command has built its preview.
        var path = Path.Combine(Path.GetTempPath(), $"import-{Guid.NewGuid():N}.xlsx");
        using (var workbook = new XLWorkbook())
        {
            // The products sheet is added after a notes sheet and moved to the first tab.
            workbook.AddWorksheet("Ghi chú");
            var sheet = workbook.AddWorksheet("SanPham");
            sheet.Position = 1;
            sheet.Cell(1, 1).Value = "Tên sản phẩm";
            sheet.Cell(1, 2).Value = "Nhóm";
            sheet.Cell(1, 3).Value = "ĐVT";
            // The third row repeats the first with different case and no diacritics, and the
            // fourth row has no name.
            string[][] rows = [["Quần jean", "Quần", "Cái"], ["Quần kaki", "Quần", "Cái"], ["quan jean", "quần", "cái"], ["", "Quần", "Cái"]];
            for (var row = 0; row < rows.Length; row++)
                for (var column = 0; column < 3; column++)
                    sheet.Cell(row + 2, column + 1).Value = rows[row][column];
            workbook.SaveAs(path);
        }

        var management = db.Management();
        management.ShowCatalogMenuCommand.Execute(null);
        ProductImportPreviewViewModel? preview = null;
        management.ProductImportRequested += vm => preview = vm;
        // The next file dialog returns this path once and then clears it, so ImportProductsCommand
        // reads this workbook.
        FileDialogStandIn.NextFileName = path;
        management.ImportProductsCommand.Execute(null);
        File.Delete(path);

        // Duplicate detection ignores case and diacritics, and a blank name is marked as an error.
        Assert.Equal(["Sẵn sàng", "Sẵn sàng", "Trùng", "Lỗi"], preview!.Rows.Select(row => row.Status));
        preview.ImportCommand.Execute(null);
        // Both the duplicate row and the blank row are counted as skipped, which is why the error
        // count stays at zero.
        Assert.Equal("Đã import 2 sản phẩm, bỏ qua 2, lỗi 0.", preview.ResultMessage);
        // The test never creates the category named in the group column, yet it holds the imported
        // products afterwards, each with a generated code that starts with SP.
        var imported = management.CatalogTree.Single(node => node.Name == "Quần").Products;
        Assert.Equal(["Quần jean", "Quần kaki"], imported.Select(node => node.Product.Name).Order());
        Assert.All(imported, node => Assert.StartsWith("SP", node.ProductCode));
    }

    [Fact]
    public void CustomerAndSupplierAreFiledInTheirGroups()
    {
        var customers = db.Management().Customers;
        customers.GroupEditRequested += group => { group.Name = "Khách sỉ"; group.SaveCommand.Execute(null); };
        customers.AddGroupCommand.Execute(null);
        // Selecting the new group before AddCustomerCommand files the customer into that group,
        // which is why it is the only customer visible there.
        customers.SelectedGroupNode = customers.GroupNodes.Single(node => node.DisplayName == "Khách sỉ");
        customers.CustomerEditRequested += customer => { customer.Name = "Chị Lan"; customer.Phone = "0901234567"; customer.SaveCommand.Execute(null); };
        customers.AddCustomerCommand.Execute(null);
        Assert.Equal("Chị Lan", Assert.Single(customers.VisibleCustomers).Name);
        // A group that still holds a customer cannot be deleted, and the refusal appears in
        // ErrorMessage.
        customers.DeleteSelectedGroupCommand.Execute(null);
        Assert.Equal("Nhóm khách hàng còn khách hàng, không thể xóa.", customers.ErrorMessage);

        var suppliers = db.Management().Suppliers;
        suppliers.GroupEditRequested += group => { group.Name = "May mặc"; group.SaveCommand.Execute(null); };
        suppliers.AddGroupCommand.Execute(null);
        suppliers.SelectedGroupNode = suppliers.GroupNodes.Single(node => node.DisplayName == "May mặc");
        suppliers.EditRequested += supplier => { supplier.Name = "Xưởng Minh Anh"; supplier.SaveCommand.Execute(null); };
        suppliers.AddSupplierCommand.Execute(null);
        var saved = Assert.Single(suppliers.VisibleSuppliers);
        Assert.Equal(("Xưởng Minh Anh", "May mặc"), (saved.Name, saved.GroupName));
        // The supplier is saved without a code, so a non-blank Code shows that one was assigned.
        Assert.False(string.IsNullOrWhiteSpace(saved.Code));
    }

    [Fact]
    public void SupplierAddedOnAStockVoucherGoesIntoTheDefaultGroup()
    {
        var inventory = new InventoryViewModel(db.Stock, db.Suppliers, new InventorySettingsStore());
        inventory.Load();
        inventory.SupplierEditRequested += supplier => { supplier.Name = "Chợ Bến Thành"; supplier.SaveCommand.Execute(null); };
        // No group is chosen on the voucher, so the new supplier is filed in the default group and
        // becomes the selected supplier.
        inventory.AddSupplierCommand.Execute(null);
        Assert.Equal("Mặc định", inventory.SelectedSupplier?.GroupName);
    }

    [Fact]
    public void CustomerTakenAtTheTillIsListedInTheDefaultGroup()
    {
        // A customer saved at the till carries no group, yet after Load it is listed in the
        // default group, and that group is the selected one.
        db.Customers.SaveCustomerProfile("Anh Minh", "0912345678", null, null);
        var customers = db.Management().Customers;
        customers.Load();
        Assert.Equal(("Mặc định", "Anh Minh"), (customers.SelectedGroup?.Name, Assert.Single(customers.VisibleCustomers).Name));
    }

    [Fact]
    public void ReasonTypedOnAStockVoucherIsKept()
    {
        db.Products.AddCategory(new ProductCategory { Name = "Túi" });
        db.Products.AddUnit(new ProductUnit { Name = "Túi" });
        var category = db.Products.GetCategories().Single(item => item.Name == "Túi");
        var unit = db.Products.GetUnits().Single(item => item.Name == "Túi");
        db.Products.AddProduct(new Product { Name = "Túi vải", CategoryId = category.Id, CategoryExternalId = category.ExternalId, UnitId = unit.Id, UnitExternalId = unit.ExternalId });
        var inventory = new InventoryViewModel(db.Stock, db.Suppliers, new InventorySettingsStore());
        inventory.Load();
        // Choosing this type by its display name gives a voucher whose stored type code is
        // INCREASE, and the last assertion relies on that code.
        inventory.SelectedDocumentType = inventory.DocumentTypes.Single(type => type.Name == "Điều chỉnh tăng");
        inventory.AddCatalogProductCommand.Execute(inventory.ProductCatalog.Single(item => item.ProductName == "Túi vải"));
        var line = Assert.Single(inventory.DraftLines);
        (line.UnitCost, line.SalePrice) = (20_000, 35_000);

        // Typed into the box InventoryView.xaml shows as "Lý do".
        var label = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "InventoryView.xaml")).Descendants().Single(element => (string?)element.Attribute("Text") == "Lý do");
        // The element after the label binds its Text. For example, "{Binding Abc}" splits on
        // spaces and the closing brace into "{Binding", "Abc" and an empty string, so index 1 is
        // the bound property. Reflection then sets that property, so the test follows whatever
        // property the view binds.
        var property = ((string)label.ElementsAfterSelf().First().Attribute("Text")!).Split(' ', '}')[1];
        typeof(InventoryViewModel).GetProperty(property)!.SetValue(inventory, "Kiểm kê thừa");
        inventory.SaveDocumentCommand.Execute(null);
        Assert.Equal("Kiểm kê thừa", inventory.Documents.Single(document => document.DocumentType == "INCREASE").Reason);
    }

    [Fact]
    public void GoodsOutVoucherWithTwoLinesOfOneVariantCostsItsFifoTotalOnce()
    {
        db.Products.AddCategory(new ProductCategory { Name = "Nón" });
        db.Products.AddUnit(new ProductUnit { Name = "Chiếc nón" });
        var category = db.Products.GetCategories().Single(item => item.Name == "Nón");
        db.Products.AddProduct(new Product { Name = "Nón lá", CategoryId = category.Id, CategoryExternalId = category.ExternalId, UnitExternalId = db.Products.GetUnits().Single(item => item.Name == "Chiếc nón").ExternalId });
        var product = db.Products.GetByCategory(0).Single(item => item.Name == "Nón lá");
        var variant = db.Variants.EnsureDefaultVariant(product.ExternalId);
        // Every line built here points at the same default variant, so all lines draw on the same
        // FIFO layers.
        RetailStockDocumentLine Line(decimal quantity, decimal cost) => new() { ProductId = product.ExternalId, VariantId = variant.Id, ProductCode = "NONLA", VariantCode = "NONLA", ProductName = product.Name, Quantity = quantity, UnitCost = cost, SalePrice = 50_000 };
        // The opening voucher creates two cost layers in this order: 2 at 10.000 and 3 at 12.000.
        db.Stock.SaveDocument(new RetailStockDocument { DocumentType = RetailStockDataService.OpeningType, Direction = 30, Lines = { Line(2, 10_000), Line(3, 12_000) } });

        // Direction 20 takes goods out, and the lines carry no cost of their own. If each line
        // were costed from the first layer alone, the total would be 10.000 + 20.000 = 30.000, so
        // the expected 32.000 shows that the second line continues where the first one stopped.
        var voucher = db.Stock.SaveDocument(new RetailStockDocument { DocumentType = RetailStockDataService.DecreaseType, Direction = 20, Lines = { Line(1, 0), Line(2, 0) } });

        // The three hats out cost 10.000 + 10.000 + 12.000, whichever line they stand on.
        Assert.Equal(32_000m, Math.Round(db.Stock.GetDocument(voucher.Id)!.StoredTotalAmount));
    }

    [Fact]
    public void VariantRemovedAndAddedAgainWithItsCodeInOneSaveIsKept()
    {
        db.Products.AddCategory(new ProductCategory { Name = "Khăn" });
        db.Products.AddUnit(new ProductUnit { Name = "Chiếc khăn" });
        var category = db.Products.GetCategories().Single(item => item.Name == "Khăn");
        db.Products.AddProduct(new Product { Name = "Khăn lụa", CategoryId = category.Id, CategoryExternalId = category.ExternalId, UnitExternalId = db.Products.GetUnits().Single(item => item.Name == "Chiếc khăn").ExternalId });
        var productId = db.Products.GetByCategory(0).Single(item => item.Name == "Khăn lụa").ExternalId;
        // The first save sends both variants with empty ids, so the service assigns the ids.
        var saved = db.Variants.SaveVariants(productId, [new("", "Màu", "Đỏ", "", "", "KHANDO", "", false), new("", "Màu", "Xanh", "", "", "KHANXANH", "", false)]);
        var red = saved.Single(variant => variant.Attr1Value == "Đỏ");

        // The second save keeps red by its id but sends blue with an empty id and its old SKU, so
        // one call drops the old blue row and adds a new one with the same code.
        db.Variants.SaveVariants(productId, [new(red.Id, "Màu", "Đỏ", "", "", red.Sku, red.Barcode, false), new("", "Màu", "Xanh", "", "", "KHANXANH", "", false)]);

        // Exactly two variants must remain, carrying the two codes, so the re-added code is
        // neither rejected nor lost.
        Assert.Equal(["KHANDO", "KHANXANH"], db.Variants.GetVariants(productId).Select(variant => variant.Sku).Order());
    }

    [Fact]
    public void PurchaseOnCreditIsSettledInPartAndAnEntryCancelledWhileExportsStayWithinStock()
    {
        db.Products.AddCategory(new ProductCategory { Name = "Giày" });
        db.Products.AddUnit(new ProductUnit { Name = "Đôi" });
        var category = db.Products.GetCategories().Single(item => item.Name == "Giày");
        var unit = db.Products.GetUnits().Single(item => item.Name == "Đôi");
        db.Products.AddProduct(new Product { Name = "Giày vải", CategoryId = category.Id, CategoryExternalId = category.ExternalId, UnitId = unit.Id, UnitExternalId = unit.ExternalId, UnitName = unit.Name });
        var groupId = db.Suppliers.AddGroup(new SupplierGroupRecord { Name = "Giày dép" });
        // The supplier sits in its own group and takes the next code the service hands out.
        var supplier = db.Suppliers.Save(new SupplierRecord { Code = db.Suppliers.GetNextCode(), Name = "Công ty Bata", GroupId = groupId });

        var inventory = new InventoryViewModel(db.Stock, db.Suppliers, new InventorySettingsStore());
        inventory.Load();
        inventory.AddCatalogProductCommand.Execute(inventory.ProductCatalog.Single(item => item.ProductName == "Giày vải"));
        var line = Assert.Single(inventory.DraftLines);
        (line.Quantity, line.UnitCost, line.SalePrice) = (10, 50_000, 80_000);
        inventory.SelectedSupplier = inventory.Suppliers.Single(item => item.Id == supplier.Id);
        inventory.IsDebtPurchase = true;
        // Ten pairs at 50.000 cost 500.000, and paying 100.000 on credit leaves 400.000 owed to
        // the supplier.
        inventory.PaidAmountText = "100000";
        inventory.SaveDocumentCommand.Execute(null);
        Assert.Equal(string.Empty, inventory.ErrorMessage);
        var stock = inventory.StockItems.Single(item => item.ProductName == "Giày vải");
        // The purchase raises stock to 10 and takes the sale price from the voucher line.
        Assert.Equal((10m, 80_000m), (stock.CurrentStock, stock.SalePrice));

        var payables = db.Management().Debts.Payables;
        payables.Load();
        Assert.Equal(400_000m, payables.SelectedParty!.OutstandingAmount);
        payables.SettlementRequested += settlement => { settlement.PaymentAmountText = "150000"; settlement.SaveCommand.Execute(null); };
        // A settlement of 150.000 cuts the debt to 250.000.
        payables.CreateSettlementCommand.Execute(null);
        Assert.Equal(250_000m, payables.SelectedParty!.OutstandingAmount);
        payables.CancellationRequested += entry => payables.CancelEntry(entry, "Ghi nhầm số tiền");
        // Cancelling the entry brings the debt back to 400.000, and the one entry listed keeps the
        // reason that was typed.
        payables.RequestCancelEntryCommand.Execute(null);
        Assert.Equal(400_000m, payables.SelectedParty!.OutstandingAmount);
        Assert.Equal("Ghi nhầm số tiền", Assert.Single(payables.Entries).CancelReason);

        // Direction 20 is goods out, and 11 pairs against 10 in stock have to be refused with the
        // stock message.
        inventory.SelectedDirection = inventory.DirectionOptions.Single(option => option.Direction == 20);
        inventory.AddCatalogProductCommand.Execute(inventory.ProductCatalog.Single(item => item.ProductName == "Giày vải"));
        inventory.DraftLines[0].Quantity = 11;
        inventory.SaveDocumentCommand.Execute(null);
        Assert.StartsWith("Không thể lưu phiếu kho: Số lượng xuất của Giày vải không được vượt quá tồn kho", inventory.ErrorMessage);

        // A voucher of an unknown direction fails to open and leaves the direction choice working.
        var voucher = inventory.Documents.Single(document => document.DocumentType == "PURCHASE");
        // The direction is written straight into the table as 99, so the voucher carries a
        // direction for which the view model has no option.
        using (var connection = db.Scratch.Factory.CreateConnection())
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "UPDATE WELMEDEX_RETAIL_STOCK_DOC SET DIRECTION = 99 WHERE ID = @id";
            command.Parameters.AddWithValue("@id", voucher.Id);
            command.ExecuteNonQuery();
        }
        inventory.EditDocumentCommand.Execute(voucher);
        // Opening that voucher fails with a message, and selecting direction 30 afterwards still
        // has to fill in the purchase document types.
        Assert.StartsWith("Không thể mở phiếu kho", inventory.ErrorMessage);
        inventory.SelectedDirection = inventory.DirectionOptions.Single(option => option.Direction == 30);
        Assert.Contains(inventory.DocumentTypes, type => type.Code == "PURCHASE");
    }

    [Fact]
    public void StaffMemberIsCreatedWithPermissionsAndChangesPassword()
    {
        var users = db.Management().Users;
        users.EditRequested += editor =>
        {
            (editor.Username, editor.DisplayName) = ("kho1", "Thủ kho");
            editor.SetNewPassword("1234");
            editor.SetConfirmPassword("1234");
            foreach (var option in editor.PermissionOptions)
                option.IsAllowed = UserPermissionCatalog.InventoryDefaults.Contains(option.Key);
            editor.SaveCommand.Execute(null);
        };
        users.AddNewCommand.Execute(null);
        var user = users.Items.Single(item => item.Username == "kho1");
        Assert.Equal(UserPermissionCatalog.InventoryDefaults.Order(), user.Permissions.Order());

        users.ChangePasswordRequested += change =>
        {
            change.SetNewPassword("56789");
            change.SetConfirmPassword("56789");
            change.SaveCommand.Execute(null);
        };
        users.ChangePasswordCommand.Execute(user);
        // After the change, the old password no longer signs in and the new one does.
        Assert.Null(db.Users.Authenticate("kho1", "1234"));
        Assert.Equal("Thủ kho", db.Users.Authenticate("kho1", "56789")!.DisplayName);
    }

    [Fact]
    public void StaffMemberWhosePermissionsAreAllTakenAwayKeepsNone()
    {
        var users = db.Management().Users;
        // The handler reads this variable each time it runs, so reassigning it later changes what
        // the same handler ticks on the next edit.
        IEnumerable<string> allowed = UserPermissionCatalog.CashierDefaults;
        users.EditRequested += editor =>
        {
            (editor.Username, editor.DisplayName) = ("thungan2", "Thu ngân ca tối");
            editor.SetNewPassword("1234");
            editor.SetConfirmPassword("1234");
            foreach (var option in editor.PermissionOptions)
                option.IsAllowed = allowed.Contains(option.Key);
            editor.SaveCommand.Execute(null);
        };
        users.AddNewCommand.Execute(null);

        // With an empty set, the edit that EditCommand raises unticks every option, and the saved
        // user is left with no permissions.
        allowed = [];
        users.EditCommand.Execute(users.Items.Single(item => item.Username == "thungan2"));

        Assert.Empty(users.Items.Single(item => item.Username == "thungan2").Permissions);
    }
}
