/*
 * Holds the built-in store-type presets as static data. Each preset bundles a lookup key, display
 * text, sales units, a feature set, a category tree, variant options, product attributes, brand
 * names, shipping methods and sample products, and the sample products refer back to those
 * definitions by text. A shared colour list and three shipping methods are declared first and
 * reused by several presets. Callers read every preset through All or pick one through Find, which
 * matches keys without regard to case. Nothing is computed at run time beyond building these
 * objects once, before the class's fields are first used.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalteRex.App.Ecommerce.Presets
{
    /// <summary>
    /// Static, so it has no instances; its state is the static readonly fields below, built once
    /// and afterwards only read. The class runs no checks of its own. Whether a sample product's
    /// category path, option codes, option values and spec keys line up with its preset rests only
    /// on the literals written here. Any edit to an option, attribute or category list should
    /// therefore be checked against the sample products in the same preset that use it.
    /// </summary>
    public static class StoreTypePresets
    {
        /// <summary>
        /// Colour swatch entries in the form name, colon, hex colour, for example Navy paired with
        /// #1E3A8A. The Color options of the fashion, automotive, home, sports and general presets
        /// pass this whole array to PresetOption.Swatch. Other swatch options call Swatch with
        /// separate strings in the same form instead. Sample products pick colours by the part
        /// before the colon, such as Black, White or Navy, so renaming an entry here also means
        /// changing those products. Being readonly stops the field from being reassigned but does
        /// not stop its elements from being changed.
        /// </summary>
        static readonly string[] BasicColors =
        [
            "Black:#111827", "White:#FFFFFF", "Grey:#9CA3AF", "Navy:#1E3A8A", "Blue:#2563EB",
            "Red:#DC2626", "Green:#16A34A", "Yellow:#FACC15", "Beige:#E7D8C9", "Brown:#7C4A2D",
            "Pink:#EC4899", "Purple:#7C3AED"
        ];

        /// <summary>
        /// Shared shipping method listed by the fashion, electronics, automotive, beauty, books,
        /// sports, pets, general and custom presets, nine in all. All nine refer to this one field,
        /// so a change here reaches every one of them. The last two arguments, 3 and 5, line up
        /// with the 3-5 business days written in its description, so if those numbers change the
        /// text should change with them.
        /// </summary>
        static readonly PresetShipping Standard = new("Standard Delivery", "Delivered in 3-5 business days", 250, 5000, 3, 5);
        /// <summary>
        /// Shared by fashion, electronics, automotive, beauty, books, sports, pets and general. It
        /// passes null where Standard passes 5000, so that constructor parameter accepts an absent
        /// value. Its last pair, 1 and 2, matches the 1-2 business days in its description.
        /// </summary>
        static readonly PresetShipping Express = new("Express Delivery", "Delivered in 1-2 business days", 500, null, 1, 2);
        /// <summary>
        /// Passes 0 as its third argument and the pair 0 and 1 at the end. It is reused by grocery,
        /// electronics, automotive, home, books, jewelry, pharmacy and general. Other presets build
        /// their own methods inline with three or four arguments instead of six, so the constructor
        /// accepts shorter calls as well.
        /// </summary>
        static readonly PresetShipping Pickup = new("Store Pickup", "Collect from the store", 0, null, 0, 1);

        /// <summary>
        /// Static field initializers run in the order they appear in the file, so BasicColors and
        /// the three shipping methods are already set when this list is built. Moving All above
        /// them would make the presets capture their default values (null for reference types) in
        /// their place. The list holds fourteen presets in the order written, ending with the
        /// nearly empty custom one. Through IReadOnlyList callers cannot add or replace entries,
        /// but every caller receives the same preset objects.
        /// </summary>
        public static readonly IReadOnlyList<StoreTypePreset> All =
        [
            // ── Fashion & Apparel ─────────────────────────────────────────
            new StoreTypePreset
            {
                // Key is the value Find compares against, ignoring case, so keys must stay
                // distinct; with a duplicate, only the earlier preset could be returned.
                // FeatureSet receives feature names as plain strings, and some of the same names
                // reappear as Extras keys on sample products, as SizeChart does in the first
                // product below. Only some presets set ProductLabel, BrandLabel, DeliverySlots or
                // PaymentMethods, and the rest leave those properties at whatever StoreTypePreset
                // gives them. In PresetCategory.C the first argument names a top-level category
                // and the rest are its children, as the sample paths show.
                Key = "fashion", Name = "Fashion & Apparel",
                Description = "Clothing, footwear and accessories with sizes, colours and size charts.",
                Icon = "heroicons-outline:sparkles",
                Units = ["pcs", "pair", "set"],
                Features = StoreTypePreset.FeatureSet("Variants", "Brands", "Inventory", "Reviews", "Coupons", "Shipping", "Taxes", "SizeChart"),
                Categories =
                [
                    PresetCategory.C("Men", "T-Shirts", "Shirts", "Jeans", "Trousers", "Jackets", "Ethnic Wear"),
                    PresetCategory.C("Women", "Dresses", "Tops", "Kurtis", "Jeans", "Skirts", "Ethnic Wear"),
                    PresetCategory.C("Kids", "Boys", "Girls", "Infants"),
                    PresetCategory.C("Footwear", "Sneakers", "Formal Shoes", "Sandals", "Heels"),
                    PresetCategory.C("Accessories", "Bags", "Belts", "Wallets", "Watches", "Sunglasses")
                ],
                Options =
                [
                    PresetOption.O("Size", "SIZE", "Button", "XS", "S", "M", "L", "XL", "XXL"),
                    PresetOption.Swatch("Color", "COLOR", BasicColors),
                    PresetOption.O("Shoe Size", "SHOE_SIZE", "Button", "6", "7", "8", "9", "10", "11")
                ],
                Attributes =
                [
                    PresetAttribute.Select("Material", "Fabric", "Cotton", "Polyester", "Linen", "Wool", "Denim", "Leather", "Silk", "Viscose", "Blend"),
                    PresetAttribute.Select("Fit", "Fabric", "Slim", "Regular", "Relaxed", "Oversized"),
                    PresetAttribute.Select("Pattern", "Style", "Solid", "Striped", "Checked", "Printed", "Embroidered"),
                    PresetAttribute.Select("Sleeve Length", "Style", "Sleeveless", "Short Sleeve", "Three Quarter", "Full Sleeve"),
                    PresetAttribute.Select("Neckline", "Style", "Round Neck", "V-Neck", "Collar", "Hooded", "Boat Neck"),
                    PresetAttribute.Multi("Occasion", "Style", "Casual", "Formal", "Party", "Sports", "Wedding"),
                    PresetAttribute.Select("Gender", "General", "Men", "Women", "Unisex", "Boys", "Girls"),
                    PresetAttribute.Select("Season", "General", "Summer", "Winter", "All Season"),
                    PresetAttribute.Long("Care Instructions", "Details")
                ],
                Brands = ["Urban Thread", "North Loom", "Velvet Lane", "Stride Co."],
                Shipping = [Standard, Express],
                SampleProducts =
                [
                    new PresetProduct
                    {
                        // Sample products refer to the preset's definitions by text. Category is
                        // parent and child joined by a slash, here Men and T-Shirts from the first
                        // category entry. Options is keyed by option code (SIZE, COLOR) and lists
                        // a subset of that option's values. Specs is keyed by the attribute name
                        // in upper case with spaces turned into underscores, so Sleeve Length
                        // becomes SLEEVE_LENGTH. The size chart has four columns and each row four
                        // cells. The first cell of each row holds one of the SIZE values chosen
                        // above, S through XL. Tags is a single comma-separated string.
                        Name = "Classic Crew Neck T-Shirt", Category = "Men/T-Shirts", Brand = "Urban Thread",
                        Price = 1499, CompareAtPrice = 1999, Summary = "Soft 100% cotton tee with a regular fit.", Stock = 20,
                        Options = new() { ["SIZE"] = ["S", "M", "L", "XL"], ["COLOR"] = ["Black", "White", "Navy"] },
                        Specs = new()
                        {
                            ["MATERIAL"] = "Cotton", ["FIT"] = "Regular", ["PATTERN"] = "Solid",
                            ["SLEEVE_LENGTH"] = "Short Sleeve", ["NECKLINE"] = "Round Neck", ["GENDER"] = "Men"
                        },
                        Extras = new()
                        {
                            ["SizeChart"] = new
                            {
                                Unit = "in",
                                Columns = new[] { "Size", "Chest", "Length", "Shoulder" },
                                Rows = new[]
                                {
                                    new[] { "S", "38", "27", "17" },
                                    new[] { "M", "40", "28", "18" },
                                    new[] { "L", "42", "29", "19" },
                                    new[] { "XL", "44", "30", "20" }
                                }
                            }
                        },
                        Tags = "basics, cotton, bestseller"
                    },
                    new PresetProduct
                    {
                        Name = "Everyday Canvas Sneakers", Category = "Footwear/Sneakers", Brand = "Stride Co.",
                        Price = 4999, Summary = "Lightweight low-top sneakers for all-day comfort.", Stock = 12,
                        Options = new() { ["SHOE_SIZE"] = ["7", "8", "9", "10"], ["COLOR"] = ["White", "Black"] },
                        Specs = new() { ["GENDER"] = "Unisex", ["OCCASION"] = new[] { "Casual", "Sports" } }
                    }
                ]
            },

            // ── Food & Grocery ────────────────────────────────────────────
            new StoreTypePreset
            {
                Key = "grocery", Name = "Food & Grocery",
                Description = "Fresh produce, pantry staples and packaged food sold by weight, volume or pack.",
                Icon = "heroicons-outline:shopping-cart",
                Units = ["kg", "g", "L", "ml", "pcs", "dozen", "pack"],
                Features = StoreTypePreset.FeatureSet("Variants", "Brands", "Inventory", "Reviews", "Coupons", "Shipping", "Taxes", "Nutrition", "Allergens", "ExpiryTracking", "DeliverySlots"),
                Categories =
                [
                    PresetCategory.C("Fruits & Vegetables", "Fresh Fruits", "Fresh Vegetables", "Herbs & Greens"),
                    PresetCategory.C("Dairy & Eggs", "Milk", "Cheese", "Yogurt", "Butter & Cream", "Eggs"),
                    PresetCategory.C("Bakery", "Bread", "Cakes & Pastries", "Biscuits & Rusks"),
                    PresetCategory.C("Meat & Seafood", "Chicken", "Beef", "Mutton", "Fish & Seafood"),
                    PresetCategory.C("Beverages", "Juices", "Soft Drinks", "Tea & Coffee", "Water"),
                    PresetCategory.C("Snacks", "Chips & Crisps", "Chocolates & Sweets", "Nuts & Dry Fruits"),
                    PresetCategory.C("Pantry Staples", "Rice", "Flour & Atta", "Pulses & Lentils", "Cooking Oil & Ghee", "Spices & Masala", "Sugar & Salt"),
                    PresetCategory.C("Frozen Food"),
                    PresetCategory.C("Household", "Cleaning", "Laundry", "Tissues & Paper")
                ],
                Options =
                [
                    PresetOption.O("Weight", "WEIGHT", "Button", "250 g", "500 g", "1 kg", "2 kg", "5 kg"),
                    PresetOption.O("Volume", "VOLUME", "Button", "250 ml", "500 ml", "1 L", "1.5 L", "2 L"),
                    PresetOption.O("Pack Size", "PACK_SIZE", "Button", "Single", "Pack of 3", "Pack of 6", "Pack of 12")
                ],
                Attributes =
                [
                    PresetAttribute.Text("Origin", "General", required: true),
                    PresetAttribute.Flag("Organic", "General", required: true),
                    PresetAttribute.Multi("Dietary", "General", "Vegetarian", "Vegan", "Halal", "Gluten Free", "Sugar Free", "Keto", "Dairy Free"),
                    PresetAttribute.Select("Storage", "Storage", "Room Temperature", "Refrigerated", "Frozen"),
                    PresetAttribute.Number("Shelf Life", "days", "Storage", required: false),
                    PresetAttribute.Long("Ingredients", "Details")
                ],
                Brands = ["Green Valley", "Farm Fresh", "Golden Harvest", "Daily Delight"],
                Shipping =
                [
                    new("Home Delivery", "Delivered to your door in your chosen slot", 150, 3000, 0, 1),
                    new("Express (60 min)", "Delivered within an hour", 300),
                    Pickup
                ],
                DeliverySlots = ["09:00 - 12:00", "12:00 - 15:00", "15:00 - 18:00", "18:00 - 21:00"],
                SampleProducts =
                [
                    new PresetProduct
                    {
                        // Grocery samples set Unit from the preset's Units list: kg here, and L
                        // for the milk below. Specs values carry the type the attribute implies.
                        // Select and Text attributes take a string, the Multi attribute Dietary
                        // takes a string array, and Shelf Life takes a number. Shelf Life's
                        // attribute gives days as its unit, so 540 reads as 540 days. Nutrition is
                        // an anonymous object whose properties vary per product, mixing ints such
                        // as 350 with doubles such as 7.1. An empty allergen array from
                        // Array.Empty is an explicit empty list, which differs from leaving the
                        // Allergens key out.
                        Name = "Premium Basmati Rice", Category = "Pantry Staples/Rice", Brand = "Golden Harvest",
                        Price = 450, Unit = "kg", Summary = "Extra-long grain aged basmati.", Stock = 100,
                        Options = new() { ["WEIGHT"] = ["1 kg", "2 kg", "5 kg"] },
                        Specs = new()
                        {
                            ["ORIGIN"] = "Pakistan", ["DIETARY"] = new[] { "Vegetarian", "Vegan", "Gluten Free" },
                            ["STORAGE"] = "Room Temperature", ["SHELF_LIFE"] = 540
                        },
                        Extras = new()
                        {
                            ["Nutrition"] = new { ServingSize = "100 g", Calories = 350, Protein = 7.1, Carbs = 78, Fat = 0.6, Fiber = 1.3, Sugar = 0.1, Sodium = 5 },
                            ["Allergens"] = Array.Empty<string>()
                        }
                    },
                    new PresetProduct
                    {
                        Name = "Fresh Full Cream Milk", Category = "Dairy & Eggs/Milk", Brand = "Farm Fresh",
                        Price = 220, Unit = "L", Summary = "Pasteurised full cream milk, farm to fridge in 24 hours.", Stock = 60,
                        Options = new() { ["VOLUME"] = ["500 ml", "1 L", "1.5 L"] },
                        Specs = new() { ["DIETARY"] = new[] { "Vegetarian", "Halal" }, ["STORAGE"] = "Refrigerated", ["SHELF_LIFE"] = 5 },
                        Extras = new()
                        {
                            ["Nutrition"] = new { ServingSize = "250 ml", Calories = 160, Protein = 8, Carbs = 12, Fat = 9, Sugar = 12, Calcium = 105 },
                            ["Allergens"] = new[] { "Milk" }
                        }
                    }
                ]
            },

            // ── Restaurant & Food Delivery ────────────────────────────────
            new StoreTypePreset
            {
                Key = "restaurant", Name = "Restaurant & Food Delivery",
                Description = "A menu with portions, spice levels and paid add-ons, delivered or picked up.",
                Icon = "heroicons-outline:cake",
                ProductLabel = "Menu Item",
                Units = ["serving", "plate", "pcs", "box"],
                Features = StoreTypePreset.FeatureSet("Variants", "Reviews", "Coupons", "Shipping", "Taxes", "Nutrition", "Allergens", "Addons", "DeliverySlots"),
                Categories =
                [
                    PresetCategory.C("Deals & Combos"),
                    PresetCategory.C("Starters"),
                    PresetCategory.C("Soups"),
                    PresetCategory.C("Burgers & Sandwiches"),
                    PresetCategory.C("Pizza"),
                    PresetCategory.C("Pasta"),
                    PresetCategory.C("Rice & Biryani"),
                    PresetCategory.C("BBQ & Grill"),
                    PresetCategory.C("Main Course"),
                    PresetCategory.C("Kids Menu"),
                    PresetCategory.C("Desserts"),
                    PresetCategory.C("Beverages")
                ],
                Options =
                [
                    PresetOption.O("Portion", "PORTION", "Button", "Regular", "Large", "Family"),
                    PresetOption.O("Pizza Size", "PIZZA_SIZE", "Button", "Small 8\"", "Medium 12\"", "Large 16\""),
                    PresetOption.O("Spice Level", "SPICE_LEVEL", "Button", "Mild", "Medium", "Hot", "Extra Hot")
                ],
                Attributes =
                [
                    PresetAttribute.Select("Cuisine", "General", "Pakistani", "Italian", "Chinese", "American", "Mexican", "Continental", "Thai", "Turkish", "Indian"),
                    PresetAttribute.Multi("Dietary", "General", "Vegetarian", "Vegan", "Halal", "Gluten Free", "Sugar Free", "Keto", "Dairy Free"),
                    PresetAttribute.Number("Preparation Time", "min", "Kitchen"),
                    PresetAttribute.Number("Serves", "persons", "Kitchen", required: false),
                    PresetAttribute.Flag("Spicy", "General"),
                    PresetAttribute.Flag("Chef Special", "General")
                ],
                Shipping =
                [
                    new("Delivery", "Hot food delivered to your door", 150, 2500),
                    new("Takeaway", "Collect from the restaurant", 0),
                    new("Dine-in", "Served at the restaurant", 0)
                ],
                DeliverySlots = ["ASAP", "12:00 - 13:00", "13:00 - 14:00", "19:00 - 20:00", "20:00 - 21:00", "21:00 - 22:00"],
                PaymentMethods = ["Cash on Delivery", "Card", "Wallet"],
                SampleProducts =
                [
                    new PresetProduct
                    {
                        // Restaurant categories have no children, so Category is a single name
                        // with no slash. The pizza size values contain escaped double quotes and
                        // are written exactly as in the Pizza Size option, quote included. Both
                        // menu items set Stock to 0, and Inventory does not appear in this
                        // preset's feature set. Specs mixes a string, a one-element string array
                        // for the Multi attribute Dietary, and integers for the Number attributes.
                        // Preparation Time uses the unit min, so 20 reads as 20 minutes, and
                        // Serves uses persons, so 2 reads as two persons.
                        Name = "Margherita Pizza", Category = "Pizza", Price = 1099, Unit = "pcs",
                        Summary = "San Marzano tomato, fresh mozzarella and basil.", Stock = 0,
                        Options = new() { ["PIZZA_SIZE"] = ["Small 8\"", "Medium 12\"", "Large 16\""] },
                        Specs = new() { ["CUISINE"] = "Italian", ["DIETARY"] = new[] { "Vegetarian" }, ["PREPARATION_TIME"] = 20, ["SERVES"] = 2 },
                        Extras = new()
                        {
                            ["Addons"] = new[]
                            {
                                new
                                {
                                    // Each add-on group is an anonymous object, and new[] needs
                                    // every element to share the same property names, order and
                                    // types to infer one element type. That is why every price
                                    // carries the m suffix, the zero ones included. Writing 0
                                    // instead of 0m would make that option's Price an int, which
                                    // gives a different anonymous type, and the implicitly typed
                                    // array would not compile. The same holds for the option
                                    // arrays inside each group. For example, Stuffed Crust carries
                                    // 250m while Classic and Thin Crust carry 0m.
                                    Name = "Extra Toppings", Required = false, Multiple = true,
                                    Options = new[] { new { Name = "Extra Cheese", Price = 200m }, new { Name = "Olives", Price = 120m }, new { Name = "Jalapenos", Price = 100m } }
                                },
                                new
                                {
                                    Name = "Crust", Required = true, Multiple = false,
                                    Options = new[] { new { Name = "Classic", Price = 0m }, new { Name = "Thin Crust", Price = 0m }, new { Name = "Stuffed Crust", Price = 250m } }
                                }
                            },
                            ["Allergens"] = new[] { "Gluten", "Milk" },
                            ["Nutrition"] = new { ServingSize = "1 slice", Calories = 250, Protein = 11, Carbs = 30, Fat = 10 }
                        }
                    },
                    new PresetProduct
                    {
                        Name = "Chicken Biryani", Category = "Rice & Biryani", Price = 650, Unit = "plate",
                        Summary = "Fragrant basmati layered with spiced chicken, served with raita.", Stock = 0,
                        Options = new() { ["PORTION"] = ["Regular", "Large", "Family"], ["SPICE_LEVEL"] = ["Mild", "Medium", "Hot"] },
                        Specs = new() { ["CUISINE"] = "Pakistani", ["DIETARY"] = new[] { "Halal" }, ["PREPARATION_TIME"] = 15, ["SPICY"] = true, ["CHEF_SPECIAL"] = true },
                        Extras = new()
                        {
                            ["Addons"] = new[]
                            {
                                new
                                {
                                    // The biryani's add-ons are an array with a single group,
                                    // still built with new[], so Addons keeps the same shape as on
                                    // the pizza: an array of groups. Anonymous objects in one
                                    // assembly with the same property names, types and order share
                                    // one type, so these groups and their options have the same
                                    // types as the pizza's. Its Specs set SPICY and CHEF_SPECIAL
                                    // to true, the bool values the Flag attributes call for. Its
                                    // SPICE_LEVEL list picks three of the four levels and leaves
                                    // out Extra Hot.
                                    Name = "Sides", Required = false, Multiple = true,
                                    Options = new[] { new { Name = "Extra Raita", Price = 80m }, new { Name = "Salad", Price = 100m }, new { Name = "Soft Drink", Price = 120m } }
                                }
                            },
                            ["Allergens"] = new[] { "Milk" }
                        }
                    }
                ]
            },

            // ── Electronics & Gadgets ─────────────────────────────────────
            new StoreTypePreset
            {
                Key = "electronics", Name = "Electronics & Gadgets",
                Description = "Phones, laptops and accessories with storage/RAM variants, specs and warranty.",
                Icon = "heroicons-outline:device-mobile",
                Units = ["pcs", "set"],
                Features = StoreTypePreset.FeatureSet("Variants", "Brands", "Inventory", "Reviews", "Coupons", "Shipping", "Taxes", "Warranty"),
                Categories =
                [
                    PresetCategory.C("Mobile Phones", "Smartphones", "Feature Phones", "Refurbished Phones"),
                    PresetCategory.C("Computers", "Laptops", "Desktops", "Monitors", "Printers"),
                    PresetCategory.C("Tablets"),
                    PresetCategory.C("Audio", "Headphones", "Earbuds", "Speakers", "Soundbars"),
                    PresetCategory.C("TV & Video", "Smart TVs", "Projectors", "Streaming Devices"),
                    PresetCategory.C("Cameras", "DSLR & Mirrorless", "Action Cameras", "Security Cameras"),
                    PresetCategory.C("Wearables", "Smartwatches", "Fitness Bands"),
                    PresetCategory.C("Gaming", "Consoles", "Controllers", "Games"),
                    PresetCategory.C("Accessories", "Chargers", "Cables", "Power Banks", "Cases & Covers", "Storage")
                ],
                Options =
                [
                    PresetOption.Swatch("Color", "COLOR", "Black:#111827", "White:#FFFFFF", "Silver:#C0C0C0", "Space Grey:#4B5563", "Gold:#D4AF37", "Blue:#2563EB", "Green:#16A34A"),
                    PresetOption.O("Storage", "STORAGE", "Button", "64 GB", "128 GB", "256 GB", "512 GB", "1 TB"),
                    PresetOption.O("RAM", "RAM", "Button", "4 GB", "6 GB", "8 GB", "12 GB", "16 GB", "32 GB")
                ],
                Attributes =
                [
                    PresetAttribute.Text("Model Number", "General", required: false),
                    PresetAttribute.Text("Processor", "Performance"),
                    PresetAttribute.Number("Screen Size", "inch", "Display"),
                    PresetAttribute.Select("Display Type", "Display", "LCD", "IPS", "OLED", "AMOLED", "Mini-LED"),
                    PresetAttribute.Number("Battery Capacity", "mAh", "Battery", required: false),
                    PresetAttribute.Select("Operating System", "Software", "Android", "iOS", "Windows", "macOS", "Linux", "Other"),
                    PresetAttribute.Multi("Connectivity", "Connectivity", "Wi-Fi", "Bluetooth", "5G", "4G", "NFC", "USB-C", "HDMI"),
                    PresetAttribute.Select("Warranty Type", "Warranty", "Brand Warranty", "Seller Warranty", "No Warranty"),
                    PresetAttribute.Select("Condition", "General", "New", "Refurbished", "Used"),
                    PresetAttribute.Long("In the Box", "Details")
                ],
                Brands = ["Nova", "Pixelon", "Voltix", "Aurora Audio"],
                Shipping = [Standard, Express, Pickup],
                SampleProducts =
                [
                    new PresetProduct
                    {
                        // The phone shows numeric specs in two types. SCREEN_SIZE 6.5 is a double,
                        // while BATTERY_CAPACITY 5000 is an int; they are read against the inch
                        // and mAh units given on their attributes. CONNECTIVITY is a string array
                        // because Connectivity is a Multi attribute, and each entry is one of that
                        // attribute's listed values. WarrantyMonths sits in Extras rather than
                        // Specs, alongside the Warranty name in this preset's feature set; the
                        // earbuds below use 6 instead of 12. IN_THE_BOX holds free text for the
                        // Long attribute In the Box.
                        Name = "Nova X12 Smartphone", Category = "Mobile Phones/Smartphones", Brand = "Nova",
                        Price = 89999, CompareAtPrice = 94999, Summary = "6.5\" AMOLED, 50 MP camera and all-day battery.", Stock = 8,
                        Options = new() { ["STORAGE"] = ["128 GB", "256 GB"], ["COLOR"] = ["Black", "Silver", "Blue"] },
                        Specs = new()
                        {
                            ["MODEL_NUMBER"] = "NX12-2026", ["PROCESSOR"] = "Octa-core 3.0 GHz", ["SCREEN_SIZE"] = 6.5,
                            ["DISPLAY_TYPE"] = "AMOLED", ["BATTERY_CAPACITY"] = 5000, ["OPERATING_SYSTEM"] = "Android",
                            ["CONNECTIVITY"] = new[] { "5G", "Wi-Fi", "Bluetooth", "NFC", "USB-C" },
                            ["WARRANTY_TYPE"] = "Brand Warranty", ["CONDITION"] = "New",
                            ["IN_THE_BOX"] = "Phone, USB-C cable, SIM tool, case"
                        },
                        Extras = new() { ["WarrantyMonths"] = 12 }
                    },
                    new PresetProduct
                    {
                        Name = "Aurora Pro Wireless Earbuds", Category = "Audio/Earbuds", Brand = "Aurora Audio",
                        Price = 12999, Summary = "Active noise cancelling with 30-hour case battery.", Stock = 30,
                        Options = new() { ["COLOR"] = ["Black", "White"] },
                        Specs = new()
                        {
                            ["BATTERY_CAPACITY"] = 500, ["CONNECTIVITY"] = new[] { "Bluetooth", "USB-C" },
                            ["WARRANTY_TYPE"] = "Brand Warranty", ["CONDITION"] = "New"
                        },
                        Extras = new() { ["WarrantyMonths"] = 6 }
                    }
                ]
            },

            // ── Automotive Parts & Accessories ────────────────────────────
            new StoreTypePreset
            {
                Key = "automotive", Name = "Automotive Parts & Accessories",
                Description = "Spare parts and accessories with part numbers and make/model/year fitment.",
                Icon = "heroicons-outline:truck",
                ProductLabel = "Part",
                Units = ["pcs", "set", "pair", "L"],
                Features = StoreTypePreset.FeatureSet("Variants", "Brands", "Inventory", "Reviews", "Coupons", "Shipping", "Taxes", "Fitment", "Warranty"),
                Categories =
                [
                    PresetCategory.C("Engine Parts", "Filters", "Spark Plugs", "Belts & Hoses", "Gaskets & Seals", "Pistons & Rings"),
                    PresetCategory.C("Brakes", "Brake Pads", "Brake Discs & Rotors", "Calipers", "Brake Shoes"),
                    PresetCategory.C("Suspension & Steering", "Shock Absorbers", "Control Arms", "Tie Rods", "Ball Joints"),
                    PresetCategory.C("Electrical", "Batteries", "Headlights & Bulbs", "Alternators", "Starters", "Sensors"),
                    PresetCategory.C("Body Parts", "Bumpers", "Mirrors", "Grilles", "Fenders", "Doors"),
                    PresetCategory.C("Tyres & Wheels", "Tyres", "Alloy Wheels", "Wheel Covers"),
                    PresetCategory.C("Oils & Fluids", "Engine Oil", "Gear Oil", "Coolant", "Brake Fluid"),
                    PresetCategory.C("Interior Accessories", "Seat Covers", "Floor Mats", "Steering Covers", "Organizers"),
                    PresetCategory.C("Exterior Accessories", "Car Covers", "Spoilers", "Roof Racks"),
                    PresetCategory.C("Car Care", "Wash & Wax", "Polish", "Air Fresheners"),
                    PresetCategory.C("Tools & Equipment"),
                    PresetCategory.C("Motorcycle Parts")
                ],
                Options =
                [
                    PresetOption.O("Position", "POSITION", "Button", "Front", "Rear", "Front Left", "Front Right", "Rear Left", "Rear Right"),
                    PresetOption.O("Viscosity", "VISCOSITY", "Button", "0W-20", "5W-30", "10W-40", "20W-50"),
                    PresetOption.O("Volume", "VOLUME", "Button", "1 L", "3 L", "4 L", "5 L"),
                    PresetOption.Swatch("Color", "COLOR", BasicColors)
                ],
                Attributes =
                [
                    PresetAttribute.Text("Part Number", "Identification"),
                    PresetAttribute.Text("OEM Number", "Identification"),
                    PresetAttribute.Select("Condition", "General", "New", "Used", "Refurbished", "Remanufactured"),
                    PresetAttribute.Select("Vehicle Type", "Compatibility", "Car", "SUV", "Pickup", "Truck", "Van", "Motorcycle"),
                    PresetAttribute.Multi("Fuel Type", "Compatibility", "Petrol", "Diesel", "Hybrid", "Electric", "CNG"),
                    PresetAttribute.Select("Placement", "Compatibility", "Front", "Rear", "Left", "Right", "Universal"),
                    PresetAttribute.Select("Material", "Specifications", "Steel", "Aluminium", "Rubber", "Plastic", "Ceramic", "Carbon Fibre", "Leather"),
                    PresetAttribute.Select("Oil Type", "Specifications", "Mineral", "Semi-Synthetic", "Fully Synthetic"),
                    PresetAttribute.Long("Installation Notes", "Details")
                ],
                Brands = ["Bosch", "Denso", "NGK", "Brembo", "Castrol", "Mobil 1"],
                Shipping = [Standard, Express, Pickup],
                SampleProducts =
                [
                    new PresetProduct
                    {
                        // The brake pads set no Options, so that property keeps whatever
                        // PresetProduct gives it by default. Fitment is an array of anonymous
                        // objects, each holding a make, a model, a YearFrom and YearTo pair,
                        // engine text and notes. Every entry spells out Notes, even as an empty
                        // string, because the elements of new[] must share one anonymous type.
                        // Dropping Notes from one entry alone would stop the array from compiling.
                        // The Fitment key matches the Fitment name in this preset's feature set,
                        // as WarrantyMonths pairs with Warranty.
                        Name = "Ceramic Front Brake Pads", Category = "Brakes/Brake Pads", Brand = "Brembo",
                        Price = 7499, Summary = "Low-dust ceramic pads for quiet, fade-free braking.", Stock = 15, Unit = "set",
                        Specs = new()
                        {
                            ["PART_NUMBER"] = "P83-165", ["OEM_NUMBER"] = "04465-02220", ["CONDITION"] = "New",
                            ["VEHICLE_TYPE"] = "Car", ["PLACEMENT"] = "Front", ["MATERIAL"] = "Ceramic",
                            ["INSTALLATION_NOTES"] = "Replace in axle sets. Bed in over the first 200 km."
                        },
                        Extras = new()
                        {
                            ["WarrantyMonths"] = 12,
                            ["Fitment"] = new[]
                            {
                                new { Make = "Toyota", Model = "Corolla", YearFrom = 2014, YearTo = 2024, Engine = "1.6 / 1.8", Notes = "" },
                                new { Make = "Toyota", Model = "Yaris", YearFrom = 2020, YearTo = 2025, Engine = "1.3 / 1.5", Notes = "" }
                            }
                        }
                    },
                    new PresetProduct
                    {
                        Name = "Fully Synthetic Engine Oil", Category = "Oils & Fluids/Engine Oil", Brand = "Castrol",
                        Price = 3200, Unit = "L", Summary = "API SP fully synthetic oil for petrol and hybrid engines.", Stock = 40,
                        Options = new() { ["VISCOSITY"] = ["0W-20", "5W-30"], ["VOLUME"] = ["1 L", "4 L"] },
                        Specs = new()
                        {
                            ["OIL_TYPE"] = "Fully Synthetic", ["FUEL_TYPE"] = new[] { "Petrol", "Hybrid" },
                            ["VEHICLE_TYPE"] = "Car", ["CONDITION"] = "New"
                        },
                        Extras = new()
                        {
                            ["Fitment"] = new[]
                            {
                                new { Make = "Honda", Model = "Civic", YearFrom = 2016, YearTo = 2025, Engine = "1.5 Turbo", Notes = "" },
                                new { Make = "Suzuki", Model = "Swift", YearFrom = 2018, YearTo = 2025, Engine = "1.2", Notes = "" }
                            }
                        }
                    }
                ]
            },

            // ── Beauty & Skincare ─────────────────────────────────────────
            new StoreTypePreset
            {
                Key = "beauty", Name = "Beauty & Skincare",
                Description = "Skincare, makeup and fragrance with shades, sizes, skin types and ingredients.",
                Icon = "heroicons-outline:heart",
                Units = ["pcs", "ml", "g", "set"],
                Features = StoreTypePreset.FeatureSet("Variants", "Brands", "Inventory", "Reviews", "Coupons", "Shipping", "Taxes", "Allergens", "ExpiryTracking"),
                Categories =
                [
                    PresetCategory.C("Skincare", "Cleansers", "Toners", "Serums", "Moisturizers", "Sunscreen", "Face Masks", "Eye Care"),
                    PresetCategory.C("Makeup", "Face", "Eyes", "Lips", "Nails", "Makeup Removers"),
                    PresetCategory.C("Haircare", "Shampoo", "Conditioner", "Hair Oil", "Hair Masks", "Styling"),
                    PresetCategory.C("Fragrance", "Perfume", "Body Mist", "Attar"),
                    PresetCategory.C("Bath & Body", "Body Wash", "Body Lotion", "Scrubs"),
                    PresetCategory.C("Men's Grooming", "Beard Care", "Shaving"),
                    PresetCategory.C("Tools & Accessories", "Brushes", "Sponges", "Devices")
                ],
                Options =
                [
                    PresetOption.Swatch("Shade", "SHADE", "Porcelain:#F6E0CF", "Fair:#EFCFB4", "Light:#E3B48F", "Medium:#C68E63", "Tan:#A86F45", "Deep:#6E4430", "Rich:#4A2C20"),
                    PresetOption.O("Volume", "VOLUME", "Button", "15 ml", "30 ml", "50 ml", "100 ml", "200 ml"),
                    PresetOption.O("Scent", "SCENT", "Button", "Unscented", "Floral", "Citrus", "Woody", "Fresh")
                ],
                Attributes =
                [
                    PresetAttribute.Multi("Skin Type", "Suitability", "Normal", "Dry", "Oily", "Combination", "Sensitive", "Acne-Prone"),
                    PresetAttribute.Multi("Skin Concern", "Suitability", "Acne", "Anti-Aging", "Dark Spots", "Dullness", "Hydration", "Pores", "Redness"),
                    PresetAttribute.Multi("Hair Type", "Suitability", "Straight", "Wavy", "Curly", "Coily", "Colour-Treated"),
                    PresetAttribute.Select("Formulation", "Product", "Cream", "Gel", "Serum", "Lotion", "Oil", "Foam", "Powder", "Liquid", "Balm"),
                    PresetAttribute.Select("Finish", "Product", "Matte", "Dewy", "Satin", "Natural", "Shimmer"),
                    PresetAttribute.Number("SPF", null, "Product", true),
                    PresetAttribute.Long("Key Ingredients", "Ingredients"),
                    PresetAttribute.Long("Full Ingredients", "Ingredients"),
                    PresetAttribute.Long("How to Use", "Usage"),
                    PresetAttribute.Flag("Cruelty Free", "Claims"),
                    PresetAttribute.Flag("Vegan", "Claims"),
                    PresetAttribute.Flag("Paraben Free", "Claims"),
                    PresetAttribute.Flag("Dermatologically Tested", "Claims"),
                    PresetAttribute.Number("Period After Opening", "months", "Usage", required: false)
                ],
                Brands = ["Glow Theory", "Pure Botanica", "Luma Skin", "Velour Beauty"],
                Shipping = [Standard, Express],
                SampleProducts =
                [
                    new PresetProduct
                    {
                        // Beauty specs combine several kinds of value. Two Multi attributes are
                        // given as arrays: SKIN_TYPE with three values and SKIN_CONCERN with two.
                        // Long attributes are given as plain sentences, and three Flag claims are
                        // set to true. Dermatologically Tested is left out, so no value is
                        // recorded for it. PERIOD_AFTER_OPENING is 6, read against the months unit
                        // on its attribute. Allergens holds a single string in the same array
                        // shape the grocery and restaurant samples use. The foundation below
                        // offers five of the seven shades by swatch name and sets SPF to 15.
                        Name = "Vitamin C Brightening Serum", Category = "Skincare/Serums", Brand = "Glow Theory",
                        Price = 2899, CompareAtPrice = 3499, Unit = "ml", Summary = "15% vitamin C with ferulic acid for even, radiant skin.", Stock = 40,
                        Options = new() { ["VOLUME"] = ["15 ml", "30 ml"] },
                        Specs = new()
                        {
                            ["SKIN_TYPE"] = new[] { "Normal", "Dry", "Combination" },
                            ["SKIN_CONCERN"] = new[] { "Dark Spots", "Dullness" },
                            ["FORMULATION"] = "Serum", ["KEY_INGREDIENTS"] = "Vitamin C (15%), Ferulic Acid, Vitamin E",
                            ["HOW_TO_USE"] = "Apply 3-4 drops to clean skin every morning. Follow with SPF.",
                            ["CRUELTY_FREE"] = true, ["VEGAN"] = true, ["PARABEN_FREE"] = true, ["PERIOD_AFTER_OPENING"] = 6
                        },
                        Extras = new() { ["Allergens"] = new[] { "Fragrance-free" } }
                    },
                    new PresetProduct
                    {
                        Name = "Soft Matte Liquid Foundation", Category = "Makeup/Face", Brand = "Velour Beauty",
                        Price = 3299, Unit = "ml", Summary = "Buildable medium coverage with a breathable matte finish.", Stock = 18,
                        Options = new() { ["SHADE"] = ["Fair", "Light", "Medium", "Tan", "Deep"] },
                        Specs = new()
                        {
                            ["SKIN_TYPE"] = new[] { "Oily", "Combination" }, ["FORMULATION"] = "Liquid",
                            ["FINISH"] = "Matte", ["SPF"] = 15, ["CRUELTY_FREE"] = true
                        }
                    }
                ]
            },

            // ── Home & Furniture ──────────────────────────────────────────
            new StoreTypePreset
            {
                Key = "home", Name = "Home & Furniture",
                Description = "Furniture, decor and kitchenware with finishes, sizes, dimensions and assembly info.",
                Icon = "heroicons-outline:home",
                Units = ["pcs", "set"],
                Features = StoreTypePreset.FeatureSet("Variants", "Brands", "Inventory", "Reviews", "Coupons", "Shipping", "Taxes", "Warranty"),
                Categories =
                [
                    PresetCategory.C("Living Room", "Sofas", "Coffee Tables", "TV Units", "Recliners"),
                    PresetCategory.C("Bedroom", "Beds", "Wardrobes", "Mattresses", "Side Tables"),
                    PresetCategory.C("Dining", "Dining Tables", "Dining Chairs", "Sideboards"),
                    PresetCategory.C("Office", "Office Chairs", "Desks", "Bookshelves"),
                    PresetCategory.C("Outdoor", "Garden Furniture", "Planters"),
                    PresetCategory.C("Decor", "Lighting", "Wall Art", "Rugs & Carpets", "Cushions", "Curtains"),
                    PresetCategory.C("Kitchen & Dining", "Cookware", "Dinnerware", "Storage Containers"),
                    PresetCategory.C("Bath", "Towels", "Bath Accessories")
                ],
                Options =
                [
                    PresetOption.Swatch("Color", "COLOR", BasicColors),
                    PresetOption.Swatch("Finish", "FINISH", "Walnut:#5C4033", "Oak:#C8A165", "Teak:#9C6B30", "White:#FFFFFF", "Black:#111827", "Grey:#9CA3AF"),
                    PresetOption.O("Bed Size", "BED_SIZE", "Button", "Single", "Double", "Queen", "King"),
                    PresetOption.O("Seating", "SEATING", "Button", "1 Seater", "2 Seater", "3 Seater", "L-Shape")
                ],
                Attributes =
                [
                    PresetAttribute.Select("Material", "Build", "Solid Wood", "Engineered Wood", "Metal", "Glass", "Fabric", "Leather", "Rattan", "Marble"),
                    PresetAttribute.Select("Style", "Design", "Modern", "Classic", "Scandinavian", "Industrial", "Rustic", "Minimalist"),
                    PresetAttribute.Select("Room", "Design", "Living Room", "Bedroom", "Dining", "Office", "Outdoor", "Kitchen", "Bath"),
                    PresetAttribute.Flag("Assembly Required", "Delivery"),
                    PresetAttribute.Number("Weight Capacity", "kg", "Build", required: false),
                    PresetAttribute.Long("Care Instructions", "Details")
                ],
                Brands = ["Oak & Iron", "Casa Nova", "Hearthside", "Loft Living"],
                Shipping =
                [
                    new("Standard Delivery", "Delivered in 5-7 business days", 1500, 50000, 5, 7),
                    new("White Glove Delivery", "Delivered, unpacked and assembled", 5000, null, 5, 10),
                    Pickup
                ],
                SampleProducts =
                [
                    new PresetProduct
                    {
                        // The sofa carries physical data in Extras. Weight is the decimal 55m, and
                        // Dimensions is an anonymous object of whole numbers with its unit as a
                        // string, so the sofa measures 210 by 90 by 85 in cm. Neither key is among
                        // the preset's feature names, unlike WarrantyMonths, which sits beside
                        // Warranty; the bed frame below uses 60. ASSEMBLY_REQUIRED is a bool for a
                        // Flag, and WEIGHT_CAPACITY 300 is read in kg. COLOR picks Grey, Beige and
                        // Navy by their BasicColors names, and the bed's FINISH picks Walnut and
                        // Teak from the Finish swatch.
                        Name = "Nordic 3-Seater Sofa", Category = "Living Room/Sofas", Brand = "Casa Nova",
                        Price = 149999, CompareAtPrice = 169999, Summary = "Deep-seat sofa with solid wood legs and removable covers.", Stock = 4,
                        Options = new() { ["COLOR"] = ["Grey", "Beige", "Navy"] },
                        Specs = new()
                        {
                            ["MATERIAL"] = "Fabric", ["STYLE"] = "Scandinavian", ["ROOM"] = "Living Room",
                            ["ASSEMBLY_REQUIRED"] = true, ["WEIGHT_CAPACITY"] = 300
                        },
                        Extras = new()
                        {
                            ["WarrantyMonths"] = 24,
                            ["Weight"] = 55m,
                            ["Dimensions"] = new { Length = 210, Width = 90, Height = 85, Unit = "cm" }
                        }
                    },
                    new PresetProduct
                    {
                        Name = "Solid Wood Bed Frame", Category = "Bedroom/Beds", Brand = "Oak & Iron",
                        Price = 89999, Summary = "Solid sheesham frame with a slatted base.", Stock = 3,
                        Options = new() { ["BED_SIZE"] = ["Queen", "King"], ["FINISH"] = ["Walnut", "Teak"] },
                        Specs = new() { ["MATERIAL"] = "Solid Wood", ["STYLE"] = "Classic", ["ROOM"] = "Bedroom", ["ASSEMBLY_REQUIRED"] = true },
                        Extras = new() { ["WarrantyMonths"] = 60 }
                    }
                ]
            },

            // ── Books & Stationery ────────────────────────────────────────
            new StoreTypePreset
            {
                Key = "books", Name = "Books & Stationery",
                Description = "Books in several formats with authors, ISBNs and publishers, plus stationery.",
                Icon = "heroicons-outline:book-open",
                BrandLabel = "Publisher",
                Units = ["pcs", "set", "pack"],
                Features = StoreTypePreset.FeatureSet("Variants", "Brands", "Inventory", "Reviews", "Coupons", "Shipping", "Taxes", "DigitalProducts"),
                Categories =
                [
                    PresetCategory.C("Fiction", "Literary Fiction", "Mystery & Thriller", "Romance", "Science Fiction & Fantasy"),
                    PresetCategory.C("Non-Fiction", "Biography", "Business", "Self-Help", "History", "Science"),
                    PresetCategory.C("Children", "Picture Books", "Early Readers", "Young Adult"),
                    PresetCategory.C("Academic & Education", "School Books", "Test Prep", "Higher Education"),
                    PresetCategory.C("Comics & Graphic Novels"),
                    PresetCategory.C("Religion & Spirituality"),
                    PresetCategory.C("Stationery", "Notebooks", "Pens & Pencils", "Art Supplies", "Office Supplies")
                ],
                Options =
                [
                    PresetOption.O("Format", "FORMAT", "Button", "Paperback", "Hardcover", "eBook", "Audiobook")
                ],
                Attributes =
                [
                    PresetAttribute.Text("Author", "Book"),
                    PresetAttribute.Text("ISBN", "Book", required: false),
                    PresetAttribute.Select("Language", "Book", "English", "Urdu", "Arabic", "French", "Spanish", "Other"),
                    PresetAttribute.Number("Pages", null, "Book", required: false),
                    PresetAttribute.Number("Publication Year", null, "Book"),
                    PresetAttribute.Text("Edition", "Book", required: false),
                    PresetAttribute.Multi("Genre", "Book", "Classic", "Contemporary", "Adventure", "Horror", "Poetry", "Humour"),
                    PresetAttribute.Select("Age Group", "Audience", "0-5", "6-8", "9-12", "Teen", "Adult")
                ],
                Brands = ["Lantern Press", "Blue Owl Books", "Meridian House"],
                Shipping = [Standard, Express, Pickup],
                SampleProducts =
                [
                    new PresetProduct
                    {
                        // This preset sets BrandLabel, and its products' Brand values come from
                        // the Brands list, which holds publisher names. Specs fill Text attributes
                        // with strings and the Number attributes Pages and Publication Year with
                        // integers; both of those attributes pass null as their unit. The second
                        // sample gives neither Options nor Specs, so both keep PresetProduct's
                        // defaults. The book offers three of the four Format values, eBook among
                        // them, and DigitalProducts appears in this preset's feature set.
                        Name = "The Silent Harbour", Category = "Fiction/Mystery & Thriller", Brand = "Lantern Press",
                        Price = 1850, Summary = "A coastal-town mystery that keeps you guessing to the last page.", Stock = 25,
                        Options = new() { ["FORMAT"] = ["Paperback", "Hardcover", "eBook"] },
                        Specs = new()
                        {
                            ["AUTHOR"] = "M. R. Hale", ["ISBN"] = "978-0-00-000000-1", ["LANGUAGE"] = "English",
                            ["PAGES"] = 384, ["PUBLICATION_YEAR"] = 2025, ["AGE_GROUP"] = "Adult"
                        }
                    },
                    new PresetProduct
                    {
                        Name = "A5 Dotted Journal", Category = "Stationery/Notebooks", Brand = "Blue Owl Books",
                        Price = 950, Summary = "160 pages of 120 gsm dotted paper, lay-flat binding.", Stock = 60
                    }
                ]
            },

            // ── Jewelry & Watches ─────────────────────────────────────────
            new StoreTypePreset
            {
                Key = "jewelry", Name = "Jewelry & Watches",
                Description = "Fine and fashion jewelry with metal, purity, ring sizes and certifications.",
                Icon = "heroicons-outline:star",
                Units = ["pcs", "pair", "set"],
                Features = StoreTypePreset.FeatureSet("Variants", "Brands", "Inventory", "Reviews", "Coupons", "Shipping", "Taxes", "Warranty", "SizeChart"),
                Categories =
                [
                    PresetCategory.C("Rings", "Engagement Rings", "Bands", "Fashion Rings"),
                    PresetCategory.C("Necklaces & Pendants"),
                    PresetCategory.C("Earrings", "Studs", "Hoops", "Drops"),
                    PresetCategory.C("Bracelets & Bangles"),
                    PresetCategory.C("Bridal Sets"),
                    PresetCategory.C("Watches", "Men's Watches", "Women's Watches", "Smart Watches"),
                    PresetCategory.C("Men's Jewelry")
                ],
                Options =
                [
                    PresetOption.O("Ring Size", "RING_SIZE", "Button", "5", "6", "7", "8", "9", "10", "11", "12"),
                    PresetOption.Swatch("Metal", "METAL", "Yellow Gold:#D4AF37", "Rose Gold:#B76E79", "White Gold:#E5E4E2", "Silver:#C0C0C0", "Platinum:#E5E4E2"),
                    PresetOption.O("Chain Length", "CHAIN_LENGTH", "Button", "16 in", "18 in", "20 in", "22 in")
                ],
                Attributes =
                [
                    PresetAttribute.Select("Purity", "Metal", "24K", "22K", "21K", "18K", "14K", "925 Sterling Silver", "950 Platinum"),
                    PresetAttribute.Number("Metal Weight", "g", "Metal", required: false),
                    PresetAttribute.Select("Gemstone", "Stones", "None", "Diamond", "Ruby", "Emerald", "Sapphire", "Pearl", "Zirconia"),
                    PresetAttribute.Number("Stone Weight", "ct", "Stones", required: false),
                    PresetAttribute.Text("Certification", "Quality", required: false),
                    PresetAttribute.Flag("Hallmarked", "Quality"),
                    PresetAttribute.Select("Style", "Design", "Classic", "Modern", "Traditional", "Minimalist", "Statement")
                ],
                Brands = ["Aurum & Co.", "Lustre", "Tempo Watches"],
                Shipping =
                [
                    new("Insured Delivery", "Fully insured, signature on delivery", 800, 25000, 2, 4),
                    Pickup
                ],
                SampleProducts =
                [
                    new PresetProduct
                    {
                        // Jewelry numbers are doubles where fractions occur: METAL_WEIGHT 3.2
                        // against the unit g, and STONE_WEIGHT 0.5 against the unit ct. METAL
                        // picks Yellow Gold and White Gold by swatch name. RING_SIZE lists three
                        // of the eight sizes, written as strings. CERTIFICATION is free text for a
                        // Text attribute marked as not required, and HALLMARKED is a bool for a
                        // Flag. The earrings below give no Options and set Unit to pair from the
                        // preset's Units list. Their GEMSTONE of None is one of the listed Select
                        // values, not an absent one.
                        Name = "Solitaire Diamond Ring", Category = "Rings/Engagement Rings", Brand = "Aurum & Co.",
                        Price = 245000, Summary = "0.5 ct round brilliant diamond in a four-prong setting.", Stock = 2,
                        Options = new() { ["RING_SIZE"] = ["6", "7", "8"], ["METAL"] = ["Yellow Gold", "White Gold"] },
                        Specs = new()
                        {
                            ["PURITY"] = "18K", ["METAL_WEIGHT"] = 3.2, ["GEMSTONE"] = "Diamond", ["STONE_WEIGHT"] = 0.5,
                            ["CERTIFICATION"] = "IGI", ["HALLMARKED"] = true, ["STYLE"] = "Classic"
                        },
                        Extras = new() { ["WarrantyMonths"] = 12 }
                    },
                    new PresetProduct
                    {
                        Name = "Sterling Silver Hoop Earrings", Category = "Earrings/Hoops", Brand = "Lustre",
                        Price = 4500, Unit = "pair", Summary = "Polished 925 silver hoops, 25 mm.", Stock = 20,
                        Specs = new() { ["PURITY"] = "925 Sterling Silver", ["GEMSTONE"] = "None", ["STYLE"] = "Minimalist" }
                    }
                ]
            },

            // ── Pharmacy & Health ─────────────────────────────────────────
            new StoreTypePreset
            {
                Key = "pharmacy", Name = "Pharmacy & Health",
                Description = "Medicines, supplements and health devices with strength, dosage form and expiry.",
                Icon = "heroicons-outline:beaker",
                BrandLabel = "Manufacturer",
                Units = ["pack", "strip", "bottle", "pcs", "box"],
                Features = StoreTypePreset.FeatureSet("Variants", "Brands", "Inventory", "Coupons", "Shipping", "Taxes", "ExpiryTracking", "DeliverySlots", "Allergens"),
                Categories =
                [
                    PresetCategory.C("Medicines", "Pain Relief", "Cold & Flu", "Digestive Health", "Allergy", "Prescription Medicines"),
                    PresetCategory.C("Vitamins & Supplements", "Multivitamins", "Minerals", "Protein", "Herbal"),
                    PresetCategory.C("Personal Care", "Oral Care", "Skin Care", "Feminine Care"),
                    PresetCategory.C("Baby Care", "Diapers", "Baby Food", "Baby Skin Care"),
                    PresetCategory.C("Medical Devices", "Blood Pressure Monitors", "Glucometers", "Thermometers", "Nebulizers"),
                    PresetCategory.C("First Aid"),
                    PresetCategory.C("Health Foods")
                ],
                Options =
                [
                    PresetOption.O("Pack Size", "PACK_SIZE", "Button", "Single", "Pack of 3", "Pack of 6", "Pack of 12"),
                    PresetOption.O("Strength", "STRENGTH", "Button", "100 mg", "250 mg", "500 mg", "1000 mg"),
                    PresetOption.O("Count", "COUNT", "Button", "10", "20", "30", "60", "90")
                ],
                Attributes =
                [
                    PresetAttribute.Text("Active Ingredient", "Composition"),
                    PresetAttribute.Select("Dosage Form", "Composition", "Tablet", "Capsule", "Syrup", "Suspension", "Injection", "Cream", "Ointment", "Drops", "Inhaler", "Sachet"),
                    PresetAttribute.Flag("Prescription Required", "Regulatory"),
                    PresetAttribute.Text("Registration Number", "Regulatory", required: false),
                    PresetAttribute.Select("Age Group", "Usage", "Infants", "Children", "Adults", "Seniors", "All Ages"),
                    PresetAttribute.Long("Directions", "Usage"),
                    PresetAttribute.Long("Side Effects", "Safety"),
                    PresetAttribute.Long("Warnings", "Safety"),
                    PresetAttribute.Select("Storage", "Storage", "Room Temperature", "Refrigerated", "Frozen")
                ],
                Brands = ["MediCore", "Wellspring Labs", "VitaPlus"],
                Shipping =
                [
                    new("Home Delivery", "Delivered the same or next day", 150, 2000, 0, 1),
                    Pickup
                ],
                DeliverySlots = ["09:00 - 13:00", "13:00 - 17:00", "17:00 - 21:00"],
                SampleProducts =
                [
                    new PresetProduct
                    {
                        // An option may be offered with a single value, as STRENGTH is here with
                        // 500 mg. COUNT values stay strings such as 10 and 20, because every
                        // option value in this file is text. PRESCRIPTION_REQUIRED is set to false
                        // explicitly, while the vitamin below omits it, so that key is absent
                        // rather than false. Unit strip comes from this preset's Units list.
                        // DIRECTIONS fills the Long attribute Directions with full sentences. The
                        // vitamin's COUNT picks 30 and 90 of the five counts.
                        Name = "Paracetamol Tablets", Category = "Medicines/Pain Relief", Brand = "MediCore",
                        Price = 120, Unit = "strip", Summary = "Relief from fever and mild to moderate pain.", Stock = 200,
                        Options = new() { ["STRENGTH"] = ["500 mg"], ["COUNT"] = ["10", "20"] },
                        Specs = new()
                        {
                            ["ACTIVE_INGREDIENT"] = "Paracetamol", ["DOSAGE_FORM"] = "Tablet", ["PRESCRIPTION_REQUIRED"] = false,
                            ["AGE_GROUP"] = "Adults", ["DIRECTIONS"] = "1-2 tablets every 4-6 hours. Do not exceed 8 tablets in 24 hours.",
                            ["STORAGE"] = "Room Temperature"
                        }
                    },
                    new PresetProduct
                    {
                        Name = "Vitamin D3 1000 IU", Category = "Vitamins & Supplements/Multivitamins", Brand = "VitaPlus",
                        Price = 1450, Unit = "bottle", Summary = "Supports bone and immune health.", Stock = 50,
                        Options = new() { ["COUNT"] = ["30", "90"] },
                        Specs = new()
                        {
                            ["ACTIVE_INGREDIENT"] = "Cholecalciferol", ["DOSAGE_FORM"] = "Capsule",
                            ["AGE_GROUP"] = "Adults", ["STORAGE"] = "Room Temperature"
                        }
                    }
                ]
            },

            // ── Sports & Fitness ──────────────────────────────────────────
            new StoreTypePreset
            {
                Key = "sports", Name = "Sports & Fitness",
                Description = "Sportswear, equipment and supplements with sizes, colours and weights.",
                Icon = "heroicons-outline:lightning-bolt",
                Units = ["pcs", "pair", "set", "kg"],
                Features = StoreTypePreset.FeatureSet("Variants", "Brands", "Inventory", "Reviews", "Coupons", "Shipping", "Taxes", "SizeChart", "Warranty"),
                Categories =
                [
                    PresetCategory.C("Fitness Equipment", "Dumbbells & Weights", "Cardio Machines", "Resistance Bands", "Benches"),
                    PresetCategory.C("Sportswear", "Men", "Women", "Kids"),
                    PresetCategory.C("Sports Footwear", "Running", "Training", "Football Boots"),
                    PresetCategory.C("Team Sports", "Cricket", "Football", "Hockey", "Basketball"),
                    PresetCategory.C("Racket Sports", "Badminton", "Tennis", "Squash"),
                    PresetCategory.C("Outdoor & Cycling", "Bicycles", "Camping", "Hiking"),
                    PresetCategory.C("Yoga"),
                    PresetCategory.C("Nutrition & Supplements")
                ],
                Options =
                [
                    PresetOption.O("Size", "SIZE", "Button", "XS", "S", "M", "L", "XL", "XXL"),
                    PresetOption.Swatch("Color", "COLOR", BasicColors),
                    PresetOption.O("Weight", "WEIGHT", "Button", "2 kg", "5 kg", "10 kg", "15 kg", "20 kg")
                ],
                Attributes =
                [
                    PresetAttribute.Select("Sport", "General", "Cricket", "Football", "Running", "Gym", "Yoga", "Cycling", "Badminton", "Tennis", "Swimming"),
                    PresetAttribute.Select("Gender", "General", "Men", "Women", "Unisex", "Boys", "Girls"),
                    PresetAttribute.Select("Skill Level", "General", "Beginner", "Intermediate", "Professional"),
                    PresetAttribute.Select("Material", "Build", "Polyester", "Nylon", "Cotton", "Rubber", "Steel", "Carbon Fibre", "Leather"),
                    PresetAttribute.Flag("Moisture Wicking", "Features")
                ],
                Brands = ["Apex Athletics", "IronCore", "Stride Co."],
                Shipping = [Standard, Express],
                SampleProducts =
                [
                    new PresetProduct
                    {
                        // Option codes are reused across presets with different values. WEIGHT
                        // here runs from 2 kg to 20 kg, while the grocery preset's WEIGHT runs
                        // from 250 g to 5 kg. Each sample's option values are therefore taken from
                        // its own preset's list; the dumbbell offers 5, 10 and 15 kg. The tee
                        // below takes values from Size and Color, with Blue and Red named as in
                        // BasicColors. It also sets the Flag MOISTURE_WICKING to true.
                        Name = "Hex Rubber Dumbbell", Category = "Fitness Equipment/Dumbbells & Weights", Brand = "IronCore",
                        Price = 1800, Unit = "pcs", Summary = "Rubber-coated hex dumbbell with knurled chrome handle.", Stock = 30,
                        Options = new() { ["WEIGHT"] = ["5 kg", "10 kg", "15 kg"] },
                        Specs = new() { ["SPORT"] = "Gym", ["MATERIAL"] = "Rubber", ["SKILL_LEVEL"] = "Beginner" }
                    },
                    new PresetProduct
                    {
                        Name = "Dri-Fit Training Tee", Category = "Sportswear/Men", Brand = "Apex Athletics",
                        Price = 2499, Summary = "Lightweight, quick-dry training tee.", Stock = 15,
                        Options = new() { ["SIZE"] = ["S", "M", "L", "XL"], ["COLOR"] = ["Black", "Blue", "Red"] },
                        Specs = new() { ["SPORT"] = "Gym", ["GENDER"] = "Men", ["MATERIAL"] = "Polyester", ["MOISTURE_WICKING"] = true }
                    }
                ]
            },

            // ── Pet Supplies ──────────────────────────────────────────────
            new StoreTypePreset
            {
                Key = "pets", Name = "Pet Supplies",
                Description = "Food, treats and accessories by pet type, life stage and pack weight.",
                Icon = "heroicons-outline:emoji-happy",
                Units = ["pcs", "kg", "pack"],
                Features = StoreTypePreset.FeatureSet("Variants", "Brands", "Inventory", "Reviews", "Coupons", "Shipping", "Taxes", "Nutrition", "ExpiryTracking"),
                Categories =
                [
                    PresetCategory.C("Dogs", "Dry Food", "Wet Food", "Treats", "Toys", "Collars & Leashes", "Beds"),
                    PresetCategory.C("Cats", "Dry Food", "Wet Food", "Treats", "Litter", "Toys", "Scratchers"),
                    PresetCategory.C("Birds", "Food", "Cages", "Accessories"),
                    PresetCategory.C("Fish & Aquatics", "Food", "Aquariums", "Filters"),
                    PresetCategory.C("Small Animals"),
                    PresetCategory.C("Grooming"),
                    PresetCategory.C("Health & Wellness")
                ],
                Options =
                [
                    PresetOption.O("Pack Weight", "PACK_WEIGHT", "Button", "400 g", "1 kg", "3 kg", "7 kg", "15 kg"),
                    PresetOption.O("Pet Size", "PET_SIZE", "Button", "XS", "S", "M", "L", "XL"),
                    PresetOption.O("Flavor", "FLAVOR", "Button", "Chicken", "Beef", "Lamb", "Fish", "Salmon")
                ],
                Attributes =
                [
                    PresetAttribute.Multi("Pet Type", "Suitability", "Dog", "Cat", "Bird", "Fish", "Small Animal"),
                    PresetAttribute.Select("Life Stage", "Suitability", "Puppy / Kitten", "Adult", "Senior", "All Life Stages"),
                    PresetAttribute.Select("Breed Size", "Suitability", "Toy", "Small", "Medium", "Large", "Giant", "All"),
                    PresetAttribute.Flag("Grain Free", "Diet"),
                    PresetAttribute.Long("Ingredients", "Diet"),
                    PresetAttribute.Long("Feeding Guide", "Diet")
                ],
                Brands = ["Happy Paws", "Whisker Feast", "Tail Waggers"],
                Shipping = [Standard, Express],
                SampleProducts =
                [
                    new PresetProduct
                    {
                        // PET_TYPE is a one-element array because Pet Type is a Multi attribute,
                        // so it stays an array even for a single value. GRAIN_FREE is written as
                        // false rather than left out. The Nutrition anonymous object lists only
                        // the fields this product gives, without Carbs or Sugar, and mixes ints
                        // and doubles such as 24 and 3.5. PACK_WEIGHT picks 1, 3 and 7 kg from the
                        // five pack weights. The cat toy below sets neither Options nor Extras.
                        Name = "Adult Dog Dry Food - Chicken", Category = "Dogs/Dry Food", Brand = "Happy Paws",
                        Price = 2400, Unit = "kg", Summary = "Complete nutrition with real chicken as the first ingredient.", Stock = 25,
                        Options = new() { ["PACK_WEIGHT"] = ["1 kg", "3 kg", "7 kg"] },
                        Specs = new()
                        {
                            ["PET_TYPE"] = new[] { "Dog" }, ["LIFE_STAGE"] = "Adult", ["BREED_SIZE"] = "All", ["GRAIN_FREE"] = false
                        },
                        Extras = new() { ["Nutrition"] = new { ServingSize = "100 g", Calories = 360, Protein = 24, Fat = 14, Fiber = 3.5 } }
                    },
                    new PresetProduct
                    {
                        Name = "Interactive Feather Cat Toy", Category = "Cats/Toys", Brand = "Whisker Feast",
                        Price = 750, Summary = "Wand toy with replaceable feathers and a bell.", Stock = 40,
                        Specs = new() { ["PET_TYPE"] = new[] { "Cat" }, ["LIFE_STAGE"] = "All Life Stages" }
                    }
                ]
            },

            // ── General Store / Marketplace ───────────────────────────────
            new StoreTypePreset
            {
                Key = "general", Name = "General Store / Marketplace",
                Description = "A bit of everything: several departments with common options like size and colour.",
                Icon = "heroicons-outline:shopping-bag",
                Units = ["pcs", "kg", "L", "set", "pack", "pair"],
                Features = StoreTypePreset.FeatureSet("Variants", "Brands", "Inventory", "Reviews", "Coupons", "Shipping", "Taxes", "Warranty"),
                Categories =
                [
                    PresetCategory.C("Electronics"),
                    PresetCategory.C("Fashion"),
                    PresetCategory.C("Home & Kitchen"),
                    PresetCategory.C("Beauty & Health"),
                    PresetCategory.C("Grocery"),
                    PresetCategory.C("Sports & Outdoors"),
                    PresetCategory.C("Toys & Games"),
                    PresetCategory.C("Books & Stationery"),
                    PresetCategory.C("Baby"),
                    PresetCategory.C("Automotive")
                ],
                Options =
                [
                    PresetOption.O("Size", "SIZE", "Button", "XS", "S", "M", "L", "XL", "XXL"),
                    PresetOption.Swatch("Color", "COLOR", BasicColors)
                ],
                Attributes =
                [
                    PresetAttribute.Select("Material", "General", "Cotton", "Polyester", "Plastic", "Metal", "Wood", "Glass", "Leather"),
                    PresetAttribute.Text("Country of Origin", "General", required: true),
                    PresetAttribute.Select("Condition", "General", "New", "Refurbished", "Used")
                ],
                Brands = ["Everyday Essentials", "Prime Choice"],
                Shipping = [Standard, Express, Pickup],
                SampleProducts =
                [
                    new PresetProduct
                    {
                        // General store categories have no children, so each Category is a bare
                        // top-level name such as Home & Kitchen or Toys & Games. Specs use only
                        // Material and Condition, with values taken from their Select lists. The
                        // building block set gives no Options, so no Size or Color is chosen for
                        // it. The custom preset that follows sets only its key, text, units, a
                        // seven-name feature set and Standard shipping. It leaves categories,
                        // options, attributes, brands and sample products at StoreTypePreset's
                        // defaults.
                        Name = "Stainless Steel Water Bottle", Category = "Home & Kitchen", Brand = "Everyday Essentials",
                        Price = 1599, Summary = "Double-wall insulated, keeps drinks cold for 24 hours.", Stock = 50,
                        Options = new() { ["COLOR"] = ["Black", "Blue", "Green"] },
                        Specs = new() { ["MATERIAL"] = "Metal", ["CONDITION"] = "New" }
                    },
                    new PresetProduct
                    {
                        Name = "Building Blocks Set (500 pcs)", Category = "Toys & Games", Brand = "Prime Choice",
                        Price = 3499, Summary = "Creative building set for ages 6+.", Stock = 20,
                        Specs = new() { ["MATERIAL"] = "Plastic", ["CONDITION"] = "New" }
                    }
                ]
            },

            new StoreTypePreset
            {
                Key = "custom", Name = "Start from scratch",
                Description = "An empty catalog. Pick the features you need and add your own categories and options.",
                Icon = "heroicons-outline:adjustments",
                Units = ["pcs", "kg", "g", "L", "ml", "set", "pack", "pair"],
                Features = StoreTypePreset.FeatureSet("Variants", "Brands", "Inventory", "Reviews", "Coupons", "Shipping", "Taxes"),
                Shipping = [Standard]
            }
        ];

        /// <summary>
        /// Searches All in list order, comparing with an ordinal comparison that ignores case, so
        /// fashion, Fashion and FASHION all return the first preset. Nothing is trimmed, so a key
        /// with surrounding spaces matches nothing. With no match, FirstOrDefault returns the
        /// type's default value, which is null for a class, rather than throwing. A null key also
        /// does not throw: string.Equals with a null argument is false against every non-null Key,
        /// and every preset here sets one. If two presets shared a key, only the earlier one could
        /// be found.
        /// </summary>
        public static StoreTypePreset Find(string key) =>
            All.FirstOrDefault(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase));
    }
}
