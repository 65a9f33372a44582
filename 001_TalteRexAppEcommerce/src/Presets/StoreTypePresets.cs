/*
 * Builds a fixed list of store-type presets once, on first use of the class, by calling one
 * private factory per store type. Each factory returns a single object initializer with that
 * type's units, feature names, categories, options, attributes, brands, shipping methods and
 * sample products. The deals preset lists stores and offers instead, and the blank one keeps only
 * units, core features and one shipping method. The shared colour list and shipping fields are
 * read by the factories, so they have to be initialised first. Find looks a preset up in that list
 * by key. Sample products point at option codes and attribute names only through matching strings.
 */
namespace TalteRex.App.Ecommerce.Presets;

/// <summary>The catalog in one file - adding a vertical is one more <see cref="StoreTypePreset"/> below.</summary>
public static class StoreTypePresets
{
    // Options reused across presets.
    private static readonly string[] BasicColors =
        { "Black:#111827", "White:#FFFFFF", "Grey:#9CA3AF", "Navy:#1E3A8A", "Blue:#2563EB", "Red:#DC2626", "Green:#16A34A", "Yellow:#FACC15", "Beige:#E7D8C9", "Brown:#7C4A2D", "Pink:#EC4899", "Purple:#7C3AED" };

    /// <summary>
    /// Shared shipping method placed in the Shipping list of many presets below: fashion,
    /// electronics, automotive, beauty, books, sports, pets, toys, general and the blank preset.
    /// Changing these arguments changes all of them at once, so a preset that needs different terms
    /// builds its own entry, as home and grocery do. The last two numbers, 3 and 5, match the day
    /// range written in the description text, so edit them together. Home's own Standard Delivery
    /// passes 1500m, 50000m, 5, 7 in the same positions.
    /// </summary>
    private static readonly PresetShipping Standard = new("Standard Delivery", "Delivered in 3-5 business days", 250m, 5000m, 3, 5);
    /// <summary>
    /// Express passes null where Standard passes 5000m, so that decimal slot takes a nullable value
    /// and this method leaves it unset. Its day pair 1, 2 again mirrors the "1-2 business days"
    /// text. Like Standard, the one field value is shared by every preset that lists it: fashion,
    /// electronics, automotive, beauty, books, sports, pets, toys and general. Grocery's own
    /// "Express (60 min)" entry passes only one decimal, so the constructor accepts fewer arguments
    /// there and takes the rest from its defaults or another overload.
    /// </summary>
    private static readonly PresetShipping Express = new("Express Delivery", "Delivered in 1-2 business days", 500m, null, 1, 2);
    /// <summary>
    /// Pickup passes 0m as the first decimal and null as the second, with a day pair of 0 and 1,
    /// the only one of the three shared methods starting at 0 days. It appears in grocery,
    /// electronics, automotive, home, books, jewellery, pharmacy, toys and general, so presets that
    /// build their own delivery entries still reuse it. Restaurant does not use it. It builds its
    /// own Takeaway and Dine-in entries instead, and those pass only a name and a description.
    /// </summary>
    private static readonly PresetShipping Pickup = new("Store Pickup", "Collect from the store", 0m, null, 0, 1);

    /// <summary>
    /// Static field initialisers run in the order they are written, so this list must stay below
    /// BasicColors, Standard, Express and Pickup. If it moved above them, the factories it calls
    /// would read those fields before they are set, and the presets would get default values
    /// instead. Each factory runs once here, so every caller of All and Find gets the same preset
    /// objects. The array order becomes the order of All: with 16 entries, index 0 is fashion and
    /// index 15 is the blank preset.
    /// </summary>
    public static readonly IReadOnlyList<StoreTypePreset> All = new[]
    {Fashion(), Grocery(), Restaurant(), Electronics(), Automotive(), Beauty(), Home(), Books(),
     Jewelry(), Pharmacy(), Sports(), Pets(), Toys(), General(), DealsAndCoupons(), Custom()}
    .ToList();

    /// <summary>
    /// Linear scan of All that compares keys with ordinal, case-insensitive equality and returns
    /// the first match, or null when none matches. For example, Find("Fashion") and Find("FASHION")
    /// both return the fashion preset. Find("jewellery") returns null because the key is spelled
    /// "jewelry", and Find(" toys") returns null because surrounding spaces are not trimmed. If two
    /// presets ever shared a key, only the one earlier in All could be found. A null key compares
    /// unequal to every key here, so it also gives null.
    /// </summary>
    public static StoreTypePreset? Find(string key) =>
        All.FirstOrDefault(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase));

    // ------------------------------------------------------------------ fashion
    private static StoreTypePreset Fashion() => new()
    {
        Key = "fashion",
        Name = "Fashion & Apparel",
        Description = "Clothing, footwear and accessories with sizes, colours and size charts.",
        Icon = "heroicons-outline:sparkles",
        Units = new List<string> { "pcs", "pair", "set" },
        Features = StoreTypePreset.FeatureSet("Variants", "Brands", "Inventory", "Reviews", "Coupons", "Shipping",
            "Taxes", "SizeChart"),
        Categories = new List<PresetCategory>
        {
            PresetCategory.C("Men", "T-Shirts", "Shirts", "Jeans", "Trousers", "Jackets", "Ethnic Wear"),
            PresetCategory.C("Women", "Dresses", "Tops", "Kurtis", "Jeans", "Skirts", "Ethnic Wear"),
            PresetCategory.C("Kids", "Boys", "Girls", "Infants"),
            PresetCategory.C("Footwear", "Sneakers", "Formal Shoes", "Sandals", "Heels"),
            PresetCategory.C("Accessories", "Bags", "Belts", "Wallets", "Watches", "Sunglasses")
        },
        Options = new List<PresetOption>
        {
            PresetOption.O("Size", "SIZE", "Button", "XS", "S", "M", "L", "XL", "XXL"),
            PresetOption.Swatch("Color", "COLOR", BasicColors),
            PresetOption.O("Shoe Size", "SHOE_SIZE", "Button", "6", "7", "8", "9", "10", "11")
        },
        Attributes = new List<PresetAttribute>
        {
            PresetAttribute.Select("Material", "Fabric", "Cotton", "Polyester", "Linen", "Wool", "Denim", "Leather", "Silk", "Viscose", "Blend"),
            PresetAttribute.Select("Fit", "Fabric", "Slim", "Regular", "Relaxed", "Oversized"),
            PresetAttribute.Select("Pattern", "Style", "Solid", "Striped", "Checked", "Printed", "Embroidered"),
            PresetAttribute.Select("Sleeve Length", "Style", "Sleeveless", "Short Sleeve", "Three Quarter", "Full Sleeve"),
            PresetAttribute.Select("Neckline", "Style", "Round Neck", "V-Neck", "Collar", "Hooded", "Boat Neck"),
            PresetAttribute.Multi("Occasion", "Style", "Casual", "Formal", "Party", "Sports", "Wedding"),
            PresetAttribute.Select("Gender", "General", "Men", "Women", "Unisex", "Boys", "Girls"),
            PresetAttribute.Select("Season", "General", "Summer", "Winter", "All Season"),
            PresetAttribute.Long("Care Instructions", "Details")
        },
        Brands = new List<string> { "Urban Thread", "North Loom", "Velvet Lane", "Stride Co." },
        Shipping = new List<PresetShipping> { Standard, Express },
        SampleProducts = new List<PresetProduct>
        {
            new()
            {
                // Category values join a top-level category name and one of its subcategory names
                // with a slash. That matters here because "Jeans" and "Ethnic Wear" exist under
                // both Men and Women. Option keys are the codes given as the second argument of
                // the option definitions above. Their values are the names before the colon in
                // BasicColors, or a subset of the button values, such as S to XL out of XS to XXL.
                // Each size chart row holds four strings for the four columns, and the first
                // column repeats the four SIZE values.
                Name = "Classic Crew Neck T-Shirt", Category = "Men/T-Shirts", Brand = "Urban Thread", Price = 1499m,
                CompareAtPrice = 1999m, Summary = "Soft 100% cotton tee with a regular fit.", Stock = 20,
                Options = new() { ["SIZE"] = new[] { "S", "M", "L", "XL" }, ["COLOR"] = new[] { "Black", "White", "Navy" } },
                Specs = new() { ["MATERIAL"] = "Cotton", ["FIT"] = "Regular", ["PATTERN"] = "Solid", ["SLEEVE_LENGTH"] = "Short Sleeve", ["NECKLINE"] = "Round Neck", ["GENDER"] = "Men" },
                Extras = new() { ["SizeChart"] = new { Unit = "in", Columns = new[] { "Size", "Chest", "Length", "Shoulder" }, Rows = new[] { new[] { "S", "38", "27", "17" }, new[] { "M", "40", "28", "18" }, new[] { "L", "42", "29", "19" }, new[] { "XL", "44", "30", "20" } } } },
                Tags = "basics, cotton, bestseller"
            },
            new()
            {
                Name = "Everyday Canvas Sneakers", Category = "Footwear/Sneakers", Brand = "Stride Co.", Price = 4999m,
                Summary = "Lightweight low-top sneakers for all-day comfort.", Stock = 12,
                Options = new() { ["SHOE_SIZE"] = new[] { "7", "8", "9", "10" }, ["COLOR"] = new[] { "White", "Black" } },
                Specs = new() { ["GENDER"] = "Unisex", ["OCCASION"] = new[] { "Casual", "Sports" } }
            }
        }
    };

    // ------------------------------------------------------------------ grocery
    private static StoreTypePreset Grocery() => new()
    {
        Key = "grocery",
        Name = "Food & Grocery",
        Description = "Fresh produce, pantry staples and packaged food sold by weight, volume or pack.",
        Icon = "heroicons-outline:shopping-cart",
        Units = new List<string> { "kg", "g", "L", "ml", "pcs", "dozen", "pack" },
        Features = StoreTypePreset.FeatureSet("Variants", "Brands", "Inventory", "Reviews", "Coupons", "Shipping",
            "Taxes", "Nutrition", "Allergens", "ExpiryTracking", "DeliverySlots"),
        Categories = new List<PresetCategory>
        {
            PresetCategory.C("Fruits & Vegetables", "Fresh Fruits", "Fresh Vegetables", "Herbs & Greens"),
            PresetCategory.C("Dairy & Eggs", "Milk", "Cheese", "Yogurt", "Butter & Cream", "Eggs"),
            PresetCategory.C("Bakery", "Bread", "Cakes & Pastries", "Biscuits & Rusks"),
            PresetCategory.C("Meat & Seafood", "Chicken", "Beef", "Mutton", "Fish & Seafood"),
            PresetCategory.C("Beverages", "Juices", "Soft Drinks", "Tea & Coffee", "Water"),
            PresetCategory.C("Snacks", "Chips & Crisps", "Chocolates & Sweets", "Nuts & Dry Fruits"),
            PresetCategory.C("Pantry Staples", "Rice", "Flour & Atta", "Pulses & Lentils", "Cooking Oil & Ghee", "Spices & Masala", "Sugar & Salt"),
            PresetCategory.C("Frozen Food"),
            PresetCategory.C("Household", "Cleaning", "Laundry", "Tissues & Paper")
        },
        Options = new List<PresetOption>
        {
            PresetOption.O("Weight", "WEIGHT", "Button", "250 g", "500 g", "1 kg", "2 kg", "5 kg"),
            PresetOption.O("Volume", "VOLUME", "Button", "250 ml", "500 ml", "1 L", "1.5 L", "2 L"),
            PresetOption.O("Pack Size", "PACK_SIZE", "Button", "Single", "Pack of 3", "Pack of 6", "Pack of 12")
        },
        Attributes = new List<PresetAttribute>
        {
            PresetAttribute.Text("Origin", "General", true),
            PresetAttribute.Flag("Organic", "General", true),
            PresetAttribute.Multi("Dietary", "General", "Vegetarian", "Vegan", "Halal", "Gluten Free", "Sugar Free", "Keto", "Dairy Free"),
            PresetAttribute.Select("Storage", "Storage", "Room Temperature", "Refrigerated", "Frozen"),
            PresetAttribute.Number("Shelf Life", "days", "Storage"),
            PresetAttribute.Long("Ingredients", "Details")
        },
        Brands = new List<string> { "Green Valley", "Farm Fresh", "Golden Harvest", "Daily Delight" },
        Shipping = new List<PresetShipping>
        {
            new("Home Delivery", "Delivered to your door in your chosen slot", 150m, 3000m, 0, 1),
            new("Express (60 min)", "Delivered within an hour", 300m),
            Pickup
        },
        DeliverySlots = new List<string> { "09:00 - 12:00", "12:00 - 15:00", "15:00 - 18:00", "18:00 - 21:00" },
        SampleProducts = new List<PresetProduct>
        {
            new()
            {
                // Specs keys are attribute names in capitals with spaces turned into underscores,
                // so "Shelf Life" appears as SHELF_LIFE; keep the two in step when renaming. The
                // value type follows the attribute kind: Multi gets string arrays, Select and Text
                // get strings, Number gets a number and Flag gets a bool. So SHELF_LIFE = 540
                // reads against the attribute's unit "days". Allergens is set to an empty array
                // rather than left out, while the milk lists one allergen. The two Nutrition
                // objects differ in members, since the milk's lacks Fiber.
                Name = "Premium Basmati Rice", Category = "Pantry Staples/Rice", Brand = "Golden Harvest", Price = 450m,
                Unit = "kg", Summary = "Extra-long grain aged basmati.", Stock = 100,
                Options = new() { ["WEIGHT"] = new[] { "1 kg", "2 kg", "5 kg" } },
                Specs = new() { ["ORIGIN"] = "Pakistan", ["DIETARY"] = new[] { "Vegetarian", "Vegan", "Gluten Free" }, ["STORAGE"] = "Room Temperature", ["SHELF_LIFE"] = 540 },
                Extras = new() { ["Nutrition"] = new { ServingSize = "100 g", Calories = 350, Protein = 7.1, Carbohydrates = 78, Fat = 0.6, Fiber = 1.3, Sugar = 0.1, Sodium = 5 }, ["Allergens"] = Array.Empty<string>() }
            },
            new()
            {
                Name = "Fresh Full Cream Milk", Category = "Dairy & Eggs/Milk", Brand = "Farm Fresh", Price = 220m,
                Unit = "L", Summary = "Pasteurised full cream milk, farm to fridge in 24 hours.", Stock = 60,
                Options = new() { ["VOLUME"] = new[] { "500 ml", "1 L", "1.5 L" } },
                Specs = new() { ["DIETARY"] = new[] { "Vegetarian", "Halal" }, ["STORAGE"] = "Refrigerated", ["SHELF_LIFE"] = 5 },
                Extras = new() { ["Nutrition"] = new { ServingSize = "250 ml", Calories = 160, Protein = 8, Carbohydrates = 12, Fat = 9, Sugar = 12, Sodium = 105 }, ["Allergens"] = new[] { "Milk" } }
            }
        }
    };

    // ------------------------------------------------------------------ restaurant
    private static StoreTypePreset Restaurant() => new()
    {
        Key = "restaurant",
        Name = "Restaurant & Food Delivery",
        Description = "A menu with portions, spice levels and paid add-ons, delivered or picked up.",
        Icon = "heroicons-outline:cake",
        ProductLabel = "Menu Item",
        Units = new List<string> { "serving", "plate", "pcs", "box" },
        Features = StoreTypePreset.FeatureSet("Variants", "Reviews", "Coupons", "Shipping", "Taxes",
            "Nutrition", "Allergens", "Addons", "DeliverySlots"),
        Categories = new List<PresetCategory>
        {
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
        },
        Options = new List<PresetOption>
        {
            PresetOption.O("Portion", "PORTION", "Button", "Regular", "Large", "Family"),
            PresetOption.O("Pizza Size", "PIZZA_SIZE", "Button", "Small 8\"", "Medium 12\"", "Large 16\""),
            PresetOption.O("Spice Level", "SPICE_LEVEL", "Button", "Mild", "Medium", "Hot", "Extra Hot")
        },
        Attributes = new List<PresetAttribute>
        {
            PresetAttribute.Select("Cuisine", "General", "Pakistani", "Italian", "Chinese", "American", "Mexican", "Continental", "Thai", "Turkish", "Indian"),
            PresetAttribute.Multi("Dietary", "General", "Vegetarian", "Vegan", "Halal", "Gluten Free", "Sugar Free", "Keto", "Dairy Free"),
            PresetAttribute.Number("Preparation Time", "min", "Kitchen", true),
            PresetAttribute.Number("Serves", "persons", "Kitchen"),
            PresetAttribute.Flag("Spicy", "General", true),
            PresetAttribute.Flag("Chef Special", "General", true)
        },
        Shipping = new List<PresetShipping>
        {
            new("Delivery", "Hot food delivered to your door", 150m, 2500m),
            new("Takeaway", "Collect from the restaurant"),
            new("Dine-in", "Served at the restaurant")
        },
        DeliverySlots = new List<string> { "ASAP", "12:00 - 13:00", "13:00 - 14:00", "19:00 - 20:00", "20:00 - 21:00", "21:00 - 22:00" },
        PaymentMethods = new List<string> { "Cash on Delivery", "Card", "Wallet" },
        SampleProducts = new List<PresetProduct>
        {
            new()
            {
                // Stock is 0 on both menu items, and the restaurant feature list leaves out
                // Inventory. PIZZA_SIZE values are written exactly as the option values above,
                // escaped inch marks included. In Addons, both groups are anonymous objects with
                // the same member names, types and order, which C# needs to give them one type for
                // new[]. The same holds for each Choices array. That is why the free crusts are
                // written 0m: a plain 0 would be an int and break the array's type. Crust is
                // Required with Multiple false, and the toppings are the reverse.
                Name = "Margherita Pizza", Category = "Pizza", Price = 1099m, Unit = "pcs",
                Summary = "San Marzano tomato, fresh mozzarella and basil.", Stock = 0,
                Options = new() { ["PIZZA_SIZE"] = new[] { "Small 8\"", "Medium 12\"", "Large 16\"" } },
                Specs = new() { ["CUISINE"] = "Italian", ["DIETARY"] = new[] { "Vegetarian" }, ["PREPARATION_TIME"] = 20, ["SERVES"] = 2 },
                Extras = new() { ["Addons"] = new[] { new { Name = "Extra Toppings", Required = false, Multiple = true, Choices = new[] { new { Name = "Extra Cheese", Price = 200m }, new { Name = "Olives", Price = 120m }, new { Name = "Jalapenos", Price = 100m } } }, new { Name = "Crust", Required = true, Multiple = false, Choices = new[] { new { Name = "Classic", Price = 0m }, new { Name = "Thin Crust", Price = 0m }, new { Name = "Stuffed Crust", Price = 250m } } } }, ["Allergens"] = new[] { "Gluten", "Milk" }, ["Nutrition"] = new { ServingSize = "1 slice", Calories = 250, Protein = 11, Carbohydrates = 30, Fat = 10 } }
            },
            new()
            {
                Name = "Chicken Biryani", Category = "Rice & Biryani", Price = 650m, Unit = "plate",
                Summary = "Fragrant basmati layered with spiced chicken, served with raita.", Stock = 0,
                Options = new() { ["PORTION"] = new[] { "Regular", "Large", "Family" }, ["SPICE_LEVEL"] = new[] { "Mild", "Medium", "Hot" } },
                Specs = new() { ["CUISINE"] = "Pakistani", ["DIETARY"] = new[] { "Halal" }, ["PREPARATION_TIME"] = 15, ["SPICY"] = true, ["CHEF_SPECIAL"] = true },
                Extras = new() { ["Addons"] = new[] { new { Name = "Sides", Required = false, Multiple = true, Choices = new[] { new { Name = "Extra Raita", Price = 80m }, new { Name = "Salad", Price = 100m }, new { Name = "Soft Drink", Price = 120m } } } }, ["Allergens"] = new[] { "Milk" } }
            }
        }
    };

    // ------------------------------------------------------------------ electronics
    private static StoreTypePreset Electronics() => new()
    {
        Key = "electronics",
        Name = "Electronics & Gadgets",
        Description = "Phones, laptops and accessories with storage/RAM variants, specs and warranty.",
        Icon = "heroicons-outline:device-mobile",
        Units = new List<string> { "pcs", "set" },
        Features = StoreTypePreset.FeatureSet("Variants", "Brands", "Inventory", "Reviews", "Coupons", "Shipping",
            "Taxes", "Warranty"),
        Categories = new List<PresetCategory>
        {
            PresetCategory.C("Mobile Phones", "Smartphones", "Feature Phones", "Refurbished Phones"),
            PresetCategory.C("Computers", "Laptops", "Desktops", "Monitors", "Printers"),
            PresetCategory.C("Tablets"),
            PresetCategory.C("Audio", "Headphones", "Earbuds", "Speakers", "Soundbars"),
            PresetCategory.C("TV & Video", "Smart TVs", "Projectors", "Streaming Devices"),
            PresetCategory.C("Cameras", "DSLR & Mirrorless", "Action Cameras", "Security Cameras"),
            PresetCategory.C("Wearables", "Smartwatches", "Fitness Bands"),
            PresetCategory.C("Gaming", "Consoles", "Controllers", "Games"),
            PresetCategory.C("Accessories", "Chargers", "Cables", "Power Banks", "Cases & Covers", "Storage")
        },
        Options = new List<PresetOption>
        {
            PresetOption.Swatch("Color", "COLOR", "Black:#111827", "White:#FFFFFF", "Silver:#C0C0C0", "Space Grey:#4B5563", "Gold:#D4AF37", "Blue:#2563EB", "Green:#16A34A"),
            PresetOption.O("Storage", "STORAGE", "Button", "64 GB", "128 GB", "256 GB", "512 GB", "1 TB"),
            PresetOption.O("RAM", "RAM", "Button", "4 GB", "6 GB", "8 GB", "12 GB", "16 GB", "32 GB")
        },
        Attributes = new List<PresetAttribute>
        {
            PresetAttribute.Text("Model Number", "General"),
            PresetAttribute.Text("Processor", "Performance", true),
            PresetAttribute.Number("Screen Size", "inch", "Display", true),
            PresetAttribute.Select("Display Type", "Display", "LCD", "IPS", "OLED", "AMOLED", "Mini-LED"),
            PresetAttribute.Number("Battery Capacity", "mAh", "Battery"),
            PresetAttribute.Select("Operating System", "Software", "Android", "iOS", "Windows", "macOS", "Linux", "Other"),
            PresetAttribute.Multi("Connectivity", "Connectivity", "Wi-Fi", "Bluetooth", "5G", "4G", "NFC", "USB-C", "HDMI"),
            PresetAttribute.Select("Warranty Type", "Warranty", "Brand Warranty", "Seller Warranty", "No Warranty"),
            PresetAttribute.Select("Condition", "General", "New", "Refurbished", "Used"),
            PresetAttribute.Long("In the Box", "Details")
        },
        Brands = new List<string> { "Nova", "Pixelon", "Voltix", "Aurora Audio" },
        Shipping = new List<PresetShipping> { Standard, Express, Pickup },
        SampleProducts = new List<PresetProduct>
        {
            new()
            {
                // The COLOR values come from this preset's own Color swatch list, not BasicColors,
                // which has no Silver, so each sample draws option values from its own preset.
                // Specs mixes types by attribute kind: SCREEN_SIZE is the double 6.5,
                // BATTERY_CAPACITY the int 5000, CONNECTIVITY a string array for the Multi
                // attribute, and IN_THE_BOX a string for the Long attribute. WarrantyMonths is a
                // plain int in Extras, 12 here and 6 for the earbuds, alongside the Warranty
                // feature. No sample uses the RAM option.
                Name = "Nova X12 Smartphone", Category = "Mobile Phones/Smartphones", Brand = "Nova", Price = 89999m,
                CompareAtPrice = 94999m, Summary = "6.5\" AMOLED, 50 MP camera and all-day battery.", Stock = 8,
                Options = new() { ["STORAGE"] = new[] { "128 GB", "256 GB" }, ["COLOR"] = new[] { "Black", "Silver", "Blue" } },
                Specs = new() { ["MODEL_NUMBER"] = "NX12-2026", ["PROCESSOR"] = "Octa-core 3.0 GHz", ["SCREEN_SIZE"] = 6.5, ["DISPLAY_TYPE"] = "AMOLED", ["BATTERY_CAPACITY"] = 5000, ["OPERATING_SYSTEM"] = "Android", ["CONNECTIVITY"] = new[] { "5G", "Wi-Fi", "Bluetooth", "NFC", "USB-C" }, ["WARRANTY_TYPE"] = "Brand Warranty", ["CONDITION"] = "New", ["IN_THE_BOX"] = "Phone, USB-C cable, SIM tool, case" },
                Extras = new() { ["WarrantyMonths"] = 12 }
            },
            new()
            {
                Name = "Aurora Pro Wireless Earbuds", Category = "Audio/Earbuds", Brand = "Aurora Audio", Price = 12999m,
                Summary = "Active noise cancelling with 30-hour case battery.", Stock = 30,
                Options = new() { ["COLOR"] = new[] { "Black", "White" } },
                Specs = new() { ["BATTERY_CAPACITY"] = 500, ["CONNECTIVITY"] = new[] { "Bluetooth", "USB-C" }, ["WARRANTY_TYPE"] = "Brand Warranty", ["CONDITION"] = "New" },
                Extras = new() { ["WarrantyMonths"] = 6 }
            }
        }
    };

    // ------------------------------------------------------------------ automotive parts
    private static StoreTypePreset Automotive() => new()
    {
        Key = "automotive",
        Name = "Automotive Parts & Accessories",
        Description = "Spare parts and accessories with part numbers and make/model/year fitment.",
        Icon = "heroicons-outline:truck",
        ProductLabel = "Part",
        Units = new List<string> { "pcs", "set", "pair", "L" },
        Features = StoreTypePreset.FeatureSet("Variants", "Brands", "Inventory", "Reviews", "Coupons", "Shipping",
            "Taxes", "Fitment", "Warranty"),
        Categories = new List<PresetCategory>
        {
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
        },
        Options = new List<PresetOption>
        {
            PresetOption.O("Position", "POSITION", "Button", "Front", "Rear", "Front Left", "Front Right", "Rear Left", "Rear Right"),
            PresetOption.O("Viscosity", "VISCOSITY", "Button", "0W-20", "5W-30", "10W-40", "20W-50"),
            PresetOption.O("Volume", "VOLUME", "Button", "1 L", "3 L", "4 L", "5 L"),
            PresetOption.Swatch("Color", "COLOR", BasicColors)
        },
        Attributes = new List<PresetAttribute>
        {
            PresetAttribute.Text("Part Number", "Identification", true),
            PresetAttribute.Text("OEM Number", "Identification", true),
            PresetAttribute.Select("Condition", "General", "New", "Used", "Refurbished", "Remanufactured"),
            PresetAttribute.Select("Vehicle Type", "Compatibility", "Car", "SUV", "Pickup", "Truck", "Van", "Motorcycle"),
            PresetAttribute.Multi("Fuel Type", "Compatibility", "Petrol", "Diesel", "Hybrid", "Electric", "CNG"),
            PresetAttribute.Select("Placement", "Compatibility", "Front", "Rear", "Left", "Right", "Universal"),
            PresetAttribute.Select("Material", "Specifications", "Steel", "Aluminium", "Rubber", "Plastic", "Ceramic", "Carbon Fibre", "Leather"),
            PresetAttribute.Select("Oil Type", "Specifications", "Mineral", "Semi-Synthetic", "Fully Synthetic"),
            PresetAttribute.Long("Installation Notes", "Details")
        },
        Brands = new List<string> { "Bosch", "Denso", "NGK", "Brembo", "Castrol", "Mobil 1" },
        Shipping = new List<PresetShipping> { Standard, Express, Pickup },
        SampleProducts = new List<PresetProduct>
        {
            new()
            {
                // The brake pads set no Options at all, so a sample product can omit that
                // dictionary; they still set Unit "set", one of this preset's units. Each Fitment
                // entry is an anonymous object with the same six members: Make, Model, YearFrom,
                // YearTo, Engine and Trim. new[] needs that to infer one element type, so any new
                // entry must give all six. The oil below uses both VISCOSITY and VOLUME options
                // with two values each. Its FUEL_TYPE is a string array because Fuel Type is a
                // Multi attribute.
                Name = "Ceramic Front Brake Pads", Category = "Brakes/Brake Pads", Brand = "Brembo", Price = 7499m,
                Summary = "Low-dust ceramic pads for quiet, fade-free braking.", Stock = 15, Unit = "set",
                Specs = new() { ["PART_NUMBER"] = "P83-165", ["OEM_NUMBER"] = "04465-02220", ["CONDITION"] = "New", ["VEHICLE_TYPE"] = "Car", ["PLACEMENT"] = "Front", ["MATERIAL"] = "Ceramic", ["INSTALLATION_NOTES"] = "Replace in axle sets. Bed in over the first 200 km." },
                Extras = new() { ["WarrantyMonths"] = 12, ["Fitment"] = new[] { new { Make = "Toyota", Model = "Corolla", YearFrom = 2014, YearTo = 2024, Engine = "1.6 / 1.8", Trim = "" }, new { Make = "Toyota", Model = "Yaris", YearFrom = 2020, YearTo = 2025, Engine = "1.3 / 1.5", Trim = "" } } }
            },
            new()
            {
                Name = "Fully Synthetic Engine Oil", Category = "Oils & Fluids/Engine Oil", Brand = "Castrol", Price = 3200m,
                Unit = "L", Summary = "API SP fully synthetic oil for petrol and hybrid engines.", Stock = 40,
                Options = new() { ["VISCOSITY"] = new[] { "0W-20", "5W-30" }, ["VOLUME"] = new[] { "1 L", "4 L" } },
                Specs = new() { ["OIL_TYPE"] = "Fully Synthetic", ["FUEL_TYPE"] = new[] { "Petrol", "Hybrid" }, ["VEHICLE_TYPE"] = "Car", ["CONDITION"] = "New" },
                Extras = new() { ["Fitment"] = new[] { new { Make = "Honda", Model = "Civic", YearFrom = 2016, YearTo = 2025, Engine = "1.5 Turbo", Trim = "" }, new { Make = "Suzuki", Model = "Swift", YearFrom = 2018, YearTo = 2025, Engine = "1.2", Trim = "" } } }
            }
        }
    };

    // ------------------------------------------------------------------ beauty
    private static StoreTypePreset Beauty() => new()
    {
        Key = "beauty",
        Name = "Beauty & Skincare",
        Description = "Skincare, makeup and fragrance with shades, sizes, skin types and ingredients.",
        Icon = "heroicons-outline:heart",
        Units = new List<string> { "pcs", "ml", "g", "set" },
        Features = StoreTypePreset.FeatureSet("Variants", "Brands", "Inventory", "Reviews", "Coupons", "Shipping",
            "Taxes", "Allergens", "ExpiryTracking"),
        Categories = new List<PresetCategory>
        {
            PresetCategory.C("Skincare", "Cleansers", "Toners", "Serums", "Moisturizers", "Sunscreen", "Face Masks", "Eye Care"),
            PresetCategory.C("Makeup", "Face", "Eyes", "Lips", "Nails", "Makeup Removers"),
            PresetCategory.C("Haircare", "Shampoo", "Conditioner", "Hair Oil", "Hair Masks", "Styling"),
            PresetCategory.C("Fragrance", "Perfume", "Body Mist", "Attar"),
            PresetCategory.C("Bath & Body", "Body Wash", "Body Lotion", "Scrubs"),
            PresetCategory.C("Men's Grooming", "Beard Care", "Shaving"),
            PresetCategory.C("Tools & Accessories", "Brushes", "Sponges", "Devices")
        },
        Options = new List<PresetOption>
        {
            PresetOption.Swatch("Shade", "SHADE", "Porcelain:#F6E0CF", "Fair:#EFCFB4", "Light:#E3B48F", "Medium:#C68E63", "Tan:#A86F45", "Deep:#6E4430", "Rich:#4A2C20"),
            PresetOption.O("Volume", "VOLUME", "Button", "15 ml", "30 ml", "50 ml", "100 ml", "200 ml"),
            PresetOption.O("Scent", "SCENT", "Button", "Unscented", "Floral", "Citrus", "Woody", "Fresh")
        },
        Attributes = new List<PresetAttribute>
        {
            PresetAttribute.Multi("Skin Type", "Suitability", "Normal", "Dry", "Oily", "Combination", "Sensitive", "Acne-Prone"),
            PresetAttribute.Multi("Skin Concern", "Suitability", "Acne", "Anti-Aging", "Dark Spots", "Dullness", "Hydration", "Pores", "Redness"),
            PresetAttribute.Multi("Hair Type", "Suitability", "Straight", "Wavy", "Curly", "Coily", "Colour-Treated"),
            PresetAttribute.Select("Formulation", "Product", "Cream", "Gel", "Serum", "Lotion", "Oil", "Foam", "Powder", "Liquid", "Balm"),
            PresetAttribute.Select("Finish", "Product", "Matte", "Dewy", "Satin", "Natural", "Shimmer"),
            PresetAttribute.Number("SPF", null, "Product", true),
            PresetAttribute.Long("Key Ingredients", "Ingredients"),
            PresetAttribute.Long("Full Ingredients", "Ingredients"),
            PresetAttribute.Long("How to Use", "Usage"),
            PresetAttribute.Flag("Cruelty Free", "Claims", true),
            PresetAttribute.Flag("Vegan", "Claims", true),
            PresetAttribute.Flag("Paraben Free", "Claims", true),
            PresetAttribute.Flag("Dermatologically Tested", "Claims", true),
            PresetAttribute.Number("Period After Opening", "months", "Usage")
        },
        Brands = new List<string> { "Glow Theory", "Pure Botanica", "Luma Skin", "Velour Beauty" },
        Shipping = new List<PresetShipping> { Standard, Express },
        SampleProducts = new List<PresetProduct>
        {
            new()
            {
                // The serum's only option is VOLUME, a subset of the preset's volume buttons that
                // matches its Unit "ml". The foundation below uses SHADE with five of the seven
                // names from the Shade swatch, leaving out Porcelain and Rich. The Flag attributes
                // CRUELTY_FREE, VEGAN and PARABEN_FREE take bools, and PERIOD_AFTER_OPENING = 6 is
                // read against the attribute's "months" unit. The foundation's SPF = 15 goes to an
                // attribute created with a null unit. CompareAtPrice 3499 sits 600 above Price
                // 2899; the foundation leaves it out, so it is optional.
                Name = "Vitamin C Brightening Serum", Category = "Skincare/Serums", Brand = "Glow Theory", Price = 2899m,
                CompareAtPrice = 3499m, Unit = "ml", Summary = "15% vitamin C with ferulic acid for even, radiant skin.", Stock = 40,
                Options = new() { ["VOLUME"] = new[] { "15 ml", "30 ml" } },
                Specs = new() { ["SKIN_TYPE"] = new[] { "Normal", "Dry", "Combination" }, ["SKIN_CONCERN"] = new[] { "Dark Spots", "Dullness" }, ["FORMULATION"] = "Serum", ["KEY_INGREDIENTS"] = "Vitamin C (15%), Ferulic Acid, Vitamin E", ["HOW_TO_USE"] = "Apply 3-4 drops to clean skin every morning. Follow with SPF.", ["CRUELTY_FREE"] = true, ["VEGAN"] = true, ["PARABEN_FREE"] = true, ["PERIOD_AFTER_OPENING"] = 6 },
                Extras = new() { ["Allergens"] = new[] { "Fragrance-free" } }
            },
            new()
            {
                Name = "Soft Matte Liquid Foundation", Category = "Makeup/Face", Brand = "Velour Beauty", Price = 3299m,
                Unit = "ml", Summary = "Buildable medium coverage with a breathable matte finish.", Stock = 18,
                Options = new() { ["SHADE"] = new[] { "Fair", "Light", "Medium", "Tan", "Deep" } },
                Specs = new() { ["SKIN_TYPE"] = new[] { "Oily", "Combination" }, ["FORMULATION"] = "Liquid", ["FINISH"] = "Matte", ["SPF"] = 15, ["CRUELTY_FREE"] = true }
            }
        }
    };

    // ------------------------------------------------------------------ home & furniture
    private static StoreTypePreset Home() => new()
    {
        Key = "home",
        Name = "Home & Furniture",
        Description = "Furniture, decor and kitchenware with finishes, sizes, dimensions and assembly info.",
        Icon = "heroicons-outline:home",
        Units = new List<string> { "pcs", "set" },
        Features = StoreTypePreset.FeatureSet("Variants", "Brands", "Inventory", "Reviews", "Coupons", "Shipping",
            "Taxes", "Warranty"),
        Categories = new List<PresetCategory>
        {
            PresetCategory.C("Living Room", "Sofas", "Coffee Tables", "TV Units", "Recliners"),
            PresetCategory.C("Bedroom", "Beds", "Wardrobes", "Mattresses", "Side Tables"),
            PresetCategory.C("Dining", "Dining Tables", "Dining Chairs", "Sideboards"),
            PresetCategory.C("Office", "Office Chairs", "Desks", "Bookshelves"),
            PresetCategory.C("Outdoor", "Garden Furniture", "Planters"),
            PresetCategory.C("Decor", "Lighting", "Wall Art", "Rugs & Carpets", "Cushions", "Curtains"),
            PresetCategory.C("Kitchen & Dining", "Cookware", "Dinnerware", "Storage Containers"),
            PresetCategory.C("Bath", "Towels", "Bath Accessories")
        },
        Options = new List<PresetOption>
        {
            PresetOption.Swatch("Color", "COLOR", BasicColors),
            PresetOption.Swatch("Finish", "FINISH", "Walnut:#5C4033", "Oak:#C8A165", "Teak:#9C6B30", "White:#FFFFFF", "Black:#111827", "Grey:#9CA3AF"),
            PresetOption.O("Bed Size", "BED_SIZE", "Button", "Single", "Double", "Queen", "King"),
            PresetOption.O("Seating", "SEATING", "Button", "1 Seater", "2 Seater", "3 Seater", "L-Shape")
        },
        Attributes = new List<PresetAttribute>
        {
            PresetAttribute.Select("Material", "Build", "Solid Wood", "Engineered Wood", "Metal", "Glass", "Fabric", "Leather", "Rattan", "Marble"),
            PresetAttribute.Select("Style", "Design", "Modern", "Classic", "Scandinavian", "Industrial", "Rustic", "Minimalist"),
            PresetAttribute.Select("Room", "Design", "Living Room", "Bedroom", "Dining", "Office", "Outdoor", "Kitchen", "Bath"),
            PresetAttribute.Flag("Assembly Required", "Delivery", true),
            PresetAttribute.Number("Weight Capacity", "kg", "Build"),
            PresetAttribute.Long("Care Instructions", "Details")
        },
        Brands = new List<string> { "Oak & Iron", "Casa Nova", "Hearthside", "Loft Living" },
        Shipping = new List<PresetShipping>
        {
            new("Standard Delivery", "Delivered in 5-7 business days", 1500m, 50000m, 5, 7),
            new("White Glove Delivery", "Delivered, unpacked and assembled", 5000m, null, 5, 10),
            Pickup
        },
        SampleProducts = new List<PresetProduct>
        {
            new()
            {
                // Extras carries WarrantyMonths = 24, that is two years, and a Weight written as
                // the decimal 55m. Dimensions is an anonymous object whose Length 210, Width 90
                // and Height 85 share one Unit "cm" rather than each carrying a unit. COLOR picks
                // Grey, Beige and Navy from BasicColors. The bed below picks Walnut and Teak from
                // this preset's Finish swatch and Queen and King from Bed Size, and its
                // WarrantyMonths = 60 is five years. ASSEMBLY_REQUIRED is a bool on both because
                // it is a Flag attribute.
                Name = "Nordic 3-Seater Sofa", Category = "Living Room/Sofas", Brand = "Casa Nova", Price = 149999m,
                CompareAtPrice = 169999m, Summary = "Deep-seat sofa with solid wood legs and removable covers.", Stock = 4,
                Options = new() { ["COLOR"] = new[] { "Grey", "Beige", "Navy" } },
                Specs = new() { ["MATERIAL"] = "Fabric", ["STYLE"] = "Scandinavian", ["ROOM"] = "Living Room", ["ASSEMBLY_REQUIRED"] = true, ["WEIGHT_CAPACITY"] = 300 },
                Extras = new() { ["WarrantyMonths"] = 24, ["Weight"] = 55m, ["Dimensions"] = new { Length = 210, Width = 90, Height = 85, Unit = "cm" } }
            },
            new()
            {
                Name = "Solid Wood Bed Frame", Category = "Bedroom/Beds", Brand = "Oak & Iron", Price = 89999m,
                Summary = "Solid sheesham frame with a slatted base.", Stock = 3,
                Options = new() { ["BED_SIZE"] = new[] { "Queen", "King" }, ["FINISH"] = new[] { "Walnut", "Teak" } },
                Specs = new() { ["MATERIAL"] = "Solid Wood", ["STYLE"] = "Classic", ["ROOM"] = "Bedroom", ["ASSEMBLY_REQUIRED"] = true },
                Extras = new() { ["WarrantyMonths"] = 60 }
            }
        }
    };

    // ------------------------------------------------------------------ books & stationery
    private static StoreTypePreset Books() => new()
    {
        Key = "books",
        Name = "Books & Stationery",
        Description = "Books in several formats with authors, ISBNs and publishers, plus stationery.",
        Icon = "heroicons-outline:book-open",
        BrandLabel = "Publisher",
        Units = new List<string> { "pcs", "set", "pack" },
        Features = StoreTypePreset.FeatureSet("Variants", "Brands", "Inventory", "Reviews", "Coupons", "Shipping",
            "Taxes", "DigitalProducts"),
        Categories = new List<PresetCategory>
        {
            PresetCategory.C("Fiction", "Literary Fiction", "Mystery & Thriller", "Romance", "Science Fiction & Fantasy"),
            PresetCategory.C("Non-Fiction", "Biography", "Business", "Self-Help", "History", "Science"),
            PresetCategory.C("Children", "Picture Books", "Early Readers", "Young Adult"),
            PresetCategory.C("Academic & Education", "School Books", "Test Prep", "Higher Education"),
            PresetCategory.C("Comics & Graphic Novels"),
            PresetCategory.C("Religion & Spirituality"),
            PresetCategory.C("Stationery", "Notebooks", "Pens & Pencils", "Art Supplies", "Office Supplies")
        },
        Options = new List<PresetOption>
        {
            PresetOption.O("Format", "FORMAT", "Button", "Paperback", "Hardcover", "eBook", "Audiobook")
        },
        Attributes = new List<PresetAttribute>
        {
            PresetAttribute.Text("Author", "Book", true),
            PresetAttribute.Text("ISBN", "Book"),
            PresetAttribute.Select("Language", "Book", "English", "Urdu", "Arabic", "French", "Spanish", "Other"),
            PresetAttribute.Number("Pages", null, "Book"),
            PresetAttribute.Number("Publication Year", null, "Book", true),
            PresetAttribute.Text("Edition", "Book"),
            PresetAttribute.Multi("Genre", "Book", "Classic", "Contemporary", "Adventure", "Horror", "Poetry", "Humour"),
            PresetAttribute.Select("Age Group", "Audience", "0-5", "6-8", "9-12", "Teen", "Adult")
        },
        Brands = new List<string> { "Lantern Press", "Blue Owl Books", "Meridian House" },
        Shipping = new List<PresetShipping> { Standard, Express, Pickup },
        SampleProducts = new List<PresetProduct>
        {
            new()
            {
                // This preset's BrandLabel is "Publisher", but samples still fill the Brand
                // property, with a value from the preset's Brands list. FORMAT offers three of the
                // four Format buttons, leaving out Audiobook, which pairs with the DigitalProducts
                // feature through eBook. PAGES and PUBLICATION_YEAR are numbers for Number
                // attributes created with a null unit, while AUTHOR and ISBN are strings for Text
                // attributes. The journal below sets no Options, Specs or Unit, making it the
                // smallest sample in this file.
                Name = "The Silent Harbour", Category = "Fiction/Mystery & Thriller", Brand = "Lantern Press", Price = 1850m,
                Summary = "A coastal-town mystery that keeps you guessing to the last page.", Stock = 25,
                Options = new() { ["FORMAT"] = new[] { "Paperback", "Hardcover", "eBook" } },
                Specs = new() { ["AUTHOR"] = "M. R. Hale", ["ISBN"] = "978-0-00-000000-1", ["LANGUAGE"] = "English", ["PAGES"] = 384, ["PUBLICATION_YEAR"] = 2025, ["AGE_GROUP"] = "Adult" }
            },
            new()
            {
                Name = "A5 Dotted Journal", Category = "Stationery/Notebooks", Brand = "Blue Owl Books", Price = 950m,
                Summary = "160 pages of 120 gsm dotted paper, lay-flat binding.", Stock = 60
            }
        }
    };

    // ------------------------------------------------------------------ jewelry
    private static StoreTypePreset Jewelry() => new()
    {
        Key = "jewelry",
        Name = "Jewelry & Watches",
        Description = "Fine and fashion jewelry with metal, purity, ring sizes and certifications.",
        Icon = "heroicons-outline:star",
        Units = new List<string> { "pcs", "pair", "set" },
        Features = StoreTypePreset.FeatureSet("Variants", "Brands", "Inventory", "Reviews", "Coupons", "Shipping",
            "Taxes", "Warranty", "SizeChart"),
        Categories = new List<PresetCategory>
        {
            PresetCategory.C("Rings", "Engagement Rings", "Bands", "Fashion Rings"),
            PresetCategory.C("Necklaces & Pendants"),
            PresetCategory.C("Earrings", "Studs", "Hoops", "Drops"),
            PresetCategory.C("Bracelets & Bangles"),
            PresetCategory.C("Bridal Sets"),
            PresetCategory.C("Watches", "Men's Watches", "Women's Watches", "Smart Watches"),
            PresetCategory.C("Men's Jewelry")
        },
        Options = new List<PresetOption>
        {
            PresetOption.O("Ring Size", "RING_SIZE", "Button", "5", "6", "7", "8", "9", "10", "11", "12"),
            PresetOption.Swatch("Metal", "METAL", "Yellow Gold:#D4AF37", "Rose Gold:#B76E79", "White Gold:#E5E4E2", "Silver:#C0C0C0", "Platinum:#E5E4E2"),
            PresetOption.O("Chain Length", "CHAIN_LENGTH", "Button", "16 in", "18 in", "20 in", "22 in")
        },
        Attributes = new List<PresetAttribute>
        {
            PresetAttribute.Select("Purity", "Metal", "24K", "22K", "21K", "18K", "14K", "925 Sterling Silver", "950 Platinum"),
            PresetAttribute.Number("Metal Weight", "g", "Metal"),
            PresetAttribute.Select("Gemstone", "Stones", "None", "Diamond", "Ruby", "Emerald", "Sapphire", "Pearl", "Zirconia"),
            PresetAttribute.Number("Stone Weight", "ct", "Stones"),
            PresetAttribute.Text("Certification", "Quality"),
            PresetAttribute.Flag("Hallmarked", "Quality", true),
            PresetAttribute.Select("Style", "Design", "Classic", "Modern", "Traditional", "Minimalist", "Statement")
        },
        Brands = new List<string> { "Aurum & Co.", "Lustre", "Tempo Watches" },
        Shipping = new List<PresetShipping>
        {
            new("Insured Delivery", "Fully insured, signature on delivery", 800m, 25000m, 2, 4),
            Pickup
        },
        SampleProducts = new List<PresetProduct>
        {
            new()
            {
                // METAL_WEIGHT 3.2 and STONE_WEIGHT 0.5 are doubles read against the attribute
                // units "g" and "ct". The 0.5 also appears in the Summary text, so the two are
                // kept in step by hand. METAL offers Yellow Gold and White Gold from the Metal
                // swatch, where White Gold and Platinum share one colour code, so only their names
                // tell them apart. HALLMARKED is a Flag and takes true. The earrings below have no
                // Options, use Unit "pair" and set GEMSTONE to "None", one of the Gemstone
                // choices, rather than leaving the key out.
                Name = "Solitaire Diamond Ring", Category = "Rings/Engagement Rings", Brand = "Aurum & Co.", Price = 245000m,
                Summary = "0.5 ct round brilliant diamond in a four-prong setting.", Stock = 2,
                Options = new() { ["RING_SIZE"] = new[] { "6", "7", "8" }, ["METAL"] = new[] { "Yellow Gold", "White Gold" } },
                Specs = new() { ["PURITY"] = "18K", ["METAL_WEIGHT"] = 3.2, ["GEMSTONE"] = "Diamond", ["STONE_WEIGHT"] = 0.5, ["CERTIFICATION"] = "IGI", ["HALLMARKED"] = true, ["STYLE"] = "Classic" },
                Extras = new() { ["WarrantyMonths"] = 12 }
            },
            new()
            {
                Name = "Sterling Silver Hoop Earrings", Category = "Earrings/Hoops", Brand = "Lustre", Price = 4500m,
                Unit = "pair", Summary = "Polished 925 silver hoops, 25 mm.", Stock = 20,
                Specs = new() { ["PURITY"] = "925 Sterling Silver", ["GEMSTONE"] = "None", ["STYLE"] = "Minimalist" }
            }
        }
    };

    // ------------------------------------------------------------------ pharmacy & health
    private static StoreTypePreset Pharmacy() => new()
    {
        Key = "pharmacy",
        Name = "Pharmacy & Health",
        Description = "Medicines, supplements and health devices with strength, dosage form and expiry.",
        Icon = "heroicons-outline:beaker",
        BrandLabel = "Manufacturer",
        Units = new List<string> { "pack", "strip", "bottle", "pcs", "box" },
        Features = StoreTypePreset.FeatureSet("Variants", "Brands", "Inventory", "Coupons", "Shipping", "Taxes",
            "ExpiryTracking", "DeliverySlots", "Allergens"),
        Categories = new List<PresetCategory>
        {
            PresetCategory.C("Medicines", "Pain Relief", "Cold & Flu", "Digestive Health", "Allergy", "Prescription Medicines"),
            PresetCategory.C("Vitamins & Supplements", "Multivitamins", "Minerals", "Protein", "Herbal"),
            PresetCategory.C("Personal Care", "Oral Care", "Skin Care", "Feminine Care"),
            PresetCategory.C("Baby Care", "Diapers", "Baby Food", "Baby Skin Care"),
            PresetCategory.C("Medical Devices", "Blood Pressure Monitors", "Glucometers", "Thermometers", "Nebulizers"),
            PresetCategory.C("First Aid"),
            PresetCategory.C("Health Foods")
        },
        Options = new List<PresetOption>
        {
            PresetOption.O("Pack Size", "PACK_SIZE", "Button", "Single", "Pack of 3", "Pack of 6", "Pack of 12"),
            PresetOption.O("Strength", "STRENGTH", "Button", "100 mg", "250 mg", "500 mg", "1000 mg"),
            PresetOption.O("Count", "COUNT", "Button", "10", "20", "30", "60", "90")
        },
        Attributes = new List<PresetAttribute>
        {
            PresetAttribute.Text("Active Ingredient", "Composition", true),
            PresetAttribute.Select("Dosage Form", "Composition", "Tablet", "Capsule", "Syrup", "Suspension", "Injection", "Cream", "Ointment", "Drops", "Inhaler", "Sachet"),
            PresetAttribute.Flag("Prescription Required", "Regulatory", true),
            PresetAttribute.Text("Registration Number", "Regulatory"),
            PresetAttribute.Select("Age Group", "Usage", "Infants", "Children", "Adults", "Seniors", "All Ages"),
            PresetAttribute.Long("Directions", "Usage"),
            PresetAttribute.Long("Side Effects", "Safety"),
            PresetAttribute.Long("Warnings", "Safety"),
            PresetAttribute.Select("Storage", "Storage", "Room Temperature", "Refrigerated", "Frozen")
        },
        Brands = new List<string> { "MediCore", "Wellspring Labs", "VitaPlus" },
        Shipping = new List<PresetShipping>
        {
            new("Home Delivery", "Delivered the same or next day", 150m, 2000m, 0, 1),
            Pickup
        },
        DeliverySlots = new List<string> { "09:00 - 13:00", "13:00 - 17:00", "17:00 - 21:00" },
        SampleProducts = new List<PresetProduct>
        {
            new()
            {
                // STRENGTH lists a single value, "500 mg", so an option can carry just one choice.
                // COUNT values are the strings "10" and "20", matching the option's text buttons
                // rather than being numbers. PRESCRIPTION_REQUIRED is set to false explicitly,
                // while the vitamin below omits it. DIRECTIONS is free text for a Long attribute.
                // The pharmacy feature list has no Reviews, and the Units "strip" and "bottle"
                // both come from this preset's units. The vitamin's category path uses
                // Multivitamins, one of that parent's four subcategories.
                Name = "Paracetamol Tablets", Category = "Medicines/Pain Relief", Brand = "MediCore", Price = 120m,
                Unit = "strip", Summary = "Relief from fever and mild to moderate pain.", Stock = 200,
                Options = new() { ["STRENGTH"] = new[] { "500 mg" }, ["COUNT"] = new[] { "10", "20" } },
                Specs = new() { ["ACTIVE_INGREDIENT"] = "Paracetamol", ["DOSAGE_FORM"] = "Tablet", ["PRESCRIPTION_REQUIRED"] = false, ["AGE_GROUP"] = "Adults", ["DIRECTIONS"] = "1-2 tablets every 4-6 hours. Do not exceed 8 tablets in 24 hours.", ["STORAGE"] = "Room Temperature" }
            },
            new()
            {
                Name = "Vitamin D3 1000 IU", Category = "Vitamins & Supplements/Multivitamins", Brand = "VitaPlus", Price = 1450m,
                Unit = "bottle", Summary = "Supports bone and immune health.", Stock = 50,
                Options = new() { ["COUNT"] = new[] { "30", "90" } },
                Specs = new() { ["ACTIVE_INGREDIENT"] = "Cholecalciferol", ["DOSAGE_FORM"] = "Capsule", ["AGE_GROUP"] = "Adults", ["STORAGE"] = "Room Temperature" }
            }
        }
    };

    // ------------------------------------------------------------------ sports & fitness
    private static StoreTypePreset Sports() => new()
    {
        Key = "sports",
        Name = "Sports & Fitness",
        Description = "Sportswear, equipment and supplements with sizes, colours and weights.",
        Icon = "heroicons-outline:lightning-bolt",
        Units = new List<string> { "pcs", "pair", "set", "kg" },
        Features = StoreTypePreset.FeatureSet("Variants", "Brands", "Inventory", "Reviews", "Coupons", "Shipping",
            "Taxes", "SizeChart", "Warranty"),
        Categories = new List<PresetCategory>
        {
            PresetCategory.C("Fitness Equipment", "Dumbbells & Weights", "Cardio Machines", "Resistance Bands", "Benches"),
            PresetCategory.C("Sportswear", "Men", "Women", "Kids"),
            PresetCategory.C("Sports Footwear", "Running", "Training", "Football Boots"),
            PresetCategory.C("Team Sports", "Cricket", "Football", "Hockey", "Basketball"),
            PresetCategory.C("Racket Sports", "Badminton", "Tennis", "Squash"),
            PresetCategory.C("Outdoor & Cycling", "Bicycles", "Camping", "Hiking"),
            PresetCategory.C("Yoga"),
            PresetCategory.C("Nutrition & Supplements")
        },
        Options = new List<PresetOption>
        {
            PresetOption.O("Size", "SIZE", "Button", "XS", "S", "M", "L", "XL", "XXL"),
            PresetOption.Swatch("Color", "COLOR", BasicColors),
            PresetOption.O("Weight", "WEIGHT", "Button", "2 kg", "5 kg", "10 kg", "15 kg", "20 kg")
        },
        Attributes = new List<PresetAttribute>
        {
            PresetAttribute.Select("Sport", "General", "Cricket", "Football", "Running", "Gym", "Yoga", "Cycling", "Badminton", "Tennis", "Swimming"),
            PresetAttribute.Select("Gender", "General", "Men", "Women", "Unisex", "Boys", "Girls"),
            PresetAttribute.Select("Skill Level", "General", "Beginner", "Intermediate", "Professional"),
            PresetAttribute.Select("Material", "Build", "Polyester", "Nylon", "Cotton", "Rubber", "Steel", "Carbon Fibre", "Leather"),
            PresetAttribute.Flag("Moisture Wicking", "Features", true)
        },
        Brands = new List<string> { "Apex Athletics", "IronCore", "Stride Co." },
        Shipping = new List<PresetShipping> { Standard, Express },
        SampleProducts = new List<PresetProduct>
        {
            new()
            {
                // The dumbbell's WEIGHT values "5 kg", "10 kg" and "15 kg" are button text from
                // this preset's Weight option, while its Unit is "pcs", so the weight is carried
                // by the option and not the unit. SKILL_LEVEL, SPORT and MATERIAL are strings for
                // Select attributes. The tee below takes SIZE and COLOR values, with COLOR names
                // from BasicColors, and sets MOISTURE_WICKING to true for the Flag attribute. Its
                // category Sportswear/Men is separate from fashion's Men category, since each
                // preset has its own category tree.
                Name = "Hex Rubber Dumbbell", Category = "Fitness Equipment/Dumbbells & Weights", Brand = "IronCore", Price = 1800m,
                Unit = "pcs", Summary = "Rubber-coated hex dumbbell with knurled chrome handle.", Stock = 30,
                Options = new() { ["WEIGHT"] = new[] { "5 kg", "10 kg", "15 kg" } },
                Specs = new() { ["SPORT"] = "Gym", ["MATERIAL"] = "Rubber", ["SKILL_LEVEL"] = "Beginner" }
            },
            new()
            {
                Name = "Dri-Fit Training Tee", Category = "Sportswear/Men", Brand = "Apex Athletics", Price = 2499m,
                Summary = "Lightweight, quick-dry training tee.", Stock = 15,
                Options = new() { ["SIZE"] = new[] { "S", "M", "L", "XL" }, ["COLOR"] = new[] { "Black", "Blue", "Red" } },
                Specs = new() { ["SPORT"] = "Gym", ["GENDER"] = "Men", ["MATERIAL"] = "Polyester", ["MOISTURE_WICKING"] = true }
            }
        }
    };

    // ------------------------------------------------------------------ pet supplies
    private static StoreTypePreset Pets() => new()
    {
        Key = "pets",
        Name = "Pet Supplies",
        Description = "Food, treats and accessories by pet type, life stage and pack weight.",
        Icon = "heroicons-outline:emoji-happy",
        Units = new List<string> { "pcs", "kg", "pack" },
        Features = StoreTypePreset.FeatureSet("Variants", "Brands", "Inventory", "Reviews", "Coupons", "Shipping",
            "Taxes", "Nutrition", "ExpiryTracking"),
        Categories = new List<PresetCategory>
        {
            PresetCategory.C("Dogs", "Dry Food", "Wet Food", "Treats", "Toys", "Collars & Leashes", "Beds"),
            PresetCategory.C("Cats", "Dry Food", "Wet Food", "Treats", "Litter", "Toys", "Scratchers"),
            PresetCategory.C("Birds", "Food", "Cages", "Accessories"),
            PresetCategory.C("Fish & Aquatics", "Food", "Aquariums", "Filters"),
            PresetCategory.C("Small Animals"),
            PresetCategory.C("Grooming"),
            PresetCategory.C("Health & Wellness")
        },
        Options = new List<PresetOption>
        {
            PresetOption.O("Pack Weight", "PACK_WEIGHT", "Button", "400 g", "1 kg", "3 kg", "7 kg", "15 kg"),
            PresetOption.O("Pet Size", "PET_SIZE", "Button", "XS", "S", "M", "L", "XL"),
            PresetOption.O("Flavor", "FLAVOR", "Button", "Chicken", "Beef", "Lamb", "Fish", "Salmon")
        },
        Attributes = new List<PresetAttribute>
        {
            PresetAttribute.Multi("Pet Type", "Suitability", "Dog", "Cat", "Bird", "Fish", "Small Animal"),
            PresetAttribute.Select("Life Stage", "Suitability", "Puppy / Kitten", "Adult", "Senior", "All Life Stages"),
            PresetAttribute.Select("Breed Size", "Suitability", "Toy", "Small", "Medium", "Large", "Giant", "All"),
            PresetAttribute.Flag("Grain Free", "Diet", true),
            PresetAttribute.Long("Ingredients", "Diet"),
            PresetAttribute.Long("Feeding Guide", "Diet")
        },
        Brands = new List<string> { "Happy Paws", "Whisker Feast", "Tail Waggers" },
        Shipping = new List<PresetShipping> { Standard, Express },
        SampleProducts = new List<PresetProduct>
        {
            new()
            {
                // PET_TYPE is a one-element string array because Pet Type is a Multi attribute, so
                // even a single value is wrapped in an array, while LIFE_STAGE and BREED_SIZE are
                // plain strings. GRAIN_FREE is set to false explicitly. The Nutrition object has
                // ServingSize, Calories, Protein, Fat and Fiber but no Carbohydrates, so its
                // anonymous type differs from grocery's. Unit "kg" with PACK_WEIGHT values of 1, 3
                // and 7 kg follows the grocery rice pattern. The cat toy below has no Options or
                // Unit, and its LIFE_STAGE uses "All Life Stages".
                Name = "Adult Dog Dry Food - Chicken", Category = "Dogs/Dry Food", Brand = "Happy Paws", Price = 2400m,
                Unit = "kg", Summary = "Complete nutrition with real chicken as the first ingredient.", Stock = 25,
                Options = new() { ["PACK_WEIGHT"] = new[] { "1 kg", "3 kg", "7 kg" } },
                Specs = new() { ["PET_TYPE"] = new[] { "Dog" }, ["LIFE_STAGE"] = "Adult", ["BREED_SIZE"] = "All", ["GRAIN_FREE"] = false },
                Extras = new() { ["Nutrition"] = new { ServingSize = "100 g", Calories = 360, Protein = 24, Fat = 14, Fiber = 3.5 } }
            },
            new()
            {
                Name = "Interactive Feather Cat Toy", Category = "Cats/Toys", Brand = "Whisker Feast", Price = 750m,
                Summary = "Wand toy with replaceable feathers and a bell.", Stock = 40,
                Specs = new() { ["PET_TYPE"] = new[] { "Cat" }, ["LIFE_STAGE"] = "All Life Stages" }
            }
        }
    };

    // ------------------------------------------------------------------ toys & games
    private static StoreTypePreset Toys() => new()
    {
        Key = "toys",
        Name = "Toys & Games",
        Description = "Toys, games and creative kits organised by age, material, skills and play style.",
        Icon = "heroicons-outline:puzzle",
        Units = new List<string> { "pcs", "set", "pack", "box" },
        Features = StoreTypePreset.FeatureSet("Variants", "Brands", "Inventory", "Reviews", "Coupons", "Shipping",
            "Taxes", "Warranty"),
        Categories = new List<PresetCategory>
        {
            PresetCategory.C("Baby & Toddler", "Activity Toys", "Bath Toys", "Learning Toys", "Ride-ons"),
            PresetCategory.C("Building & Construction", "Building Blocks", "Magnetic Tiles", "Model Kits"),
            PresetCategory.C("Dolls & Pretend Play", "Dolls", "Playsets", "Dress Up", "Kitchen Sets"),
            PresetCategory.C("Vehicles & Remote Control", "Cars & Trucks", "Trains", "Remote Control", "Drones"),
            PresetCategory.C("Games & Puzzles", "Board Games", "Card Games", "Jigsaw Puzzles", "Brain Teasers"),
            PresetCategory.C("Arts, Crafts & STEM", "Art Supplies", "Craft Kits", "Science Kits", "Robotics"),
            PresetCategory.C("Outdoor Play", "Sports Toys", "Water Play", "Playhouses", "Scooters"),
            PresetCategory.C("Plush Toys")
        },
        AgeGroups = new()
        {
            new("0–12 months", "0-12-months", 0, 1, "Sensory and early-development toys for babies."),
            new("1–2 years", "1-2-years", 1, 2, "Simple, durable toys for toddlers."),
            new("3–5 years", "3-5-years", 3, 5, "Preschool toys for imagination and foundational skills."),
            new("6–8 years", "6-8-years", 6, 8, "Creative, construction and early strategy play."),
            new("9–12 years", "9-12-years", 9, 12, "Advanced building, STEM and strategy toys."),
            new("13+ years", "13-plus", 13, null, "Complex games, collectibles and hobby kits.")
        },
        Options = new List<PresetOption>
        {
            PresetOption.Swatch("Color", "COLOR", BasicColors),
            PresetOption.O("Pack Size", "PACK_SIZE", "Button", "Single", "Pack of 2", "Pack of 4", "Family Set"),
            PresetOption.O("Edition", "EDITION", "Button", "Standard", "Deluxe", "Collector")
        },
        Attributes = new List<PresetAttribute>
        {
            PresetAttribute.Multi("Age Group", "Age & Safety", "0–12 months", "1–2 years", "3–5 years", "6–8 years", "9–12 years", "13+ years"),
            PresetAttribute.Select("Material", "Construction", "Plastic", "Wood", "Metal", "Fabric", "Cardboard", "Foam", "Rubber", "Mixed"),
            PresetAttribute.Select("Play Type", "Play", "Educational", "Creative", "Imaginative", "Active", "Social", "Sensory", "Collectible"),
            PresetAttribute.Multi("Skills", "Learning", "Motor Skills", "Problem Solving", "STEM", "Language", "Creativity", "Social Skills"),
            PresetAttribute.Flag("Battery Required", "Technical", true),
            PresetAttribute.Flag("Assembly Required", "Technical", true),
            PresetAttribute.Text("Safety Standard", "Age & Safety", true),
            PresetAttribute.Long("Safety Warnings", "Age & Safety"),
            PresetAttribute.Number("Pieces", "pcs", "Contents", true)
        },
        Brands = new List<string> { "Bright Sprout", "Wonder Blocks", "Play Trail", "Little Inventors" },
        Shipping = new List<PresetShipping> { Standard, Express, Pickup },
        SampleProducts = new List<PresetProduct>
        {
            new()
            {
                // Ages are given twice, in two spellings. AGE_GROUP spec values are the Age Group
                // attribute's choices written with an en dash, such as "6–8 years". The AgeGroups
                // list holds the hyphenated slugs given as the second argument of this preset's
                // AgeGroups entries, such as "6-8-years" and "13-plus", and in every sample both
                // name the same groups. Those entries bound each group: 6 to 8 here, and 13 with a
                // null upper bound. Extras["Material"] repeats the MATERIAL spec, so changing one
                // alone leaves them disagreeing. Tags is one comma-separated string.
                Name = "Creative Building Blocks Set", Category = "Building & Construction/Building Blocks",
                Brand = "Wonder Blocks", Price = 3499m, CompareAtPrice = 3999m, Stock = 24,
                Summary = "A 500-piece open-ended building set with storage box.",
                Options = new() { ["COLOR"] = new[] { "Blue", "Red", "Yellow" } },
                Specs = new()
                {
                    ["AGE_GROUP"] = new[] { "6–8 years", "9–12 years" },
                    ["MATERIAL"] = "Plastic", ["PLAY_TYPE"] = "Creative",
                    ["SKILLS"] = new[] { "Motor Skills", "Problem Solving", "Creativity" },
                    ["BATTERY_REQUIRED"] = false, ["PIECES"] = 500
                },
                Extras = new() { ["Material"] = "Plastic", ["RecommendedAgeText"] = "Ages 6+", ["IsBestseller"] = true, ["IsNew"] = false, ["IsActive"] = true },
                AgeGroups = new() { "6-8-years", "9-12-years" },
                Tags = "building, educational, bestseller"
            },
            new()
            {
                Name = "Wooden Shape Sorter", Category = "Baby & Toddler/Learning Toys", Brand = "Bright Sprout",
                Price = 1899m, Stock = 35,
                Summary = "Smooth wooden shapes and a sturdy sorting box for early learning.",
                Specs = new()
                {
                    ["AGE_GROUP"] = new[] { "1–2 years", "3–5 years" },
                    ["MATERIAL"] = "Wood", ["PLAY_TYPE"] = "Educational",
                    ["SKILLS"] = new[] { "Motor Skills", "Problem Solving" },
                    ["BATTERY_REQUIRED"] = false
                },
                Extras = new() { ["Material"] = "Wood", ["RecommendedAgeText"] = "Ages 18 months–4 years", ["IsBestseller"] = false, ["IsNew"] = true, ["IsActive"] = true },
                AgeGroups = new() { "1-2-years", "3-5-years" },
                Tags = "wooden, toddler, learning, new"
            },
            new()
            {
                Name = "Family Adventure Board Game", Category = "Games & Puzzles/Board Games", Brand = "Play Trail",
                Price = 2499m, Stock = 18,
                Summary = "A cooperative adventure game for two to six players.",
                Options = new() { ["EDITION"] = new[] { "Standard", "Deluxe" } },
                Specs = new()
                {
                    ["AGE_GROUP"] = new[] { "9–12 years", "13+ years" },
                    ["MATERIAL"] = "Cardboard", ["PLAY_TYPE"] = "Social",
                    ["SKILLS"] = new[] { "Problem Solving", "Social Skills" }
                },
                Extras = new() { ["Material"] = "Cardboard", ["RecommendedAgeText"] = "Ages 9+", ["IsBestseller"] = true, ["IsNew"] = true, ["IsActive"] = true },
                AgeGroups = new() { "9-12-years", "13-plus" },
                Tags = "family, board game, bestseller, new"
            }
        }
    };

    // ------------------------------------------------------------------ generic
    private static StoreTypePreset General() => new()
    {
        Key = "general",
        Name = "General Store / Marketplace",
        Description = "A bit of everything: several departments with common options like size and colour.",
        Icon = "heroicons-outline:shopping-bag",
        Units = new List<string> { "pcs", "kg", "L", "set", "pack", "pair" },
        Features = StoreTypePreset.FeatureSet("Variants", "Brands", "Inventory", "Reviews", "Coupons", "Shipping",
            "Taxes", "Warranty"),
        Categories = new List<PresetCategory>
        {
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
        },
        Options = new List<PresetOption>
        {
            PresetOption.O("Size", "SIZE", "Button", "XS", "S", "M", "L", "XL", "XXL"),
            PresetOption.Swatch("Color", "COLOR", BasicColors)
        },
        Attributes = new List<PresetAttribute>
        {
            PresetAttribute.Select("Material", "General", "Cotton", "Polyester", "Plastic", "Metal", "Wood", "Glass", "Leather"),
            PresetAttribute.Text("Country of Origin", "General", true),
            PresetAttribute.Select("Condition", "General", "New", "Refurbished", "Used")
        },
        Brands = new List<string> { "Everyday Essentials", "Prime Choice" },
        Shipping = new List<PresetShipping> { Standard, Express, Pickup },
        SampleProducts = new List<PresetProduct>
        {
            new()
            {
                // General's categories have no subcategories, so Category is just a top-level name
                // such as "Home & Kitchen" with no slash, as with the restaurant items. Both
                // samples set only MATERIAL and CONDITION, and their values Metal, Plastic and New
                // are choices of this preset's Select attributes. The building blocks here are a
                // separate product from the toys preset's set, with their own brand, a stock of 20
                // and no Options or Unit. Only the bottle uses an option: COLOR, with three names
                // from BasicColors.
                Name = "Stainless Steel Water Bottle", Category = "Home & Kitchen", Brand = "Everyday Essentials", Price = 1599m,
                Summary = "Double-wall insulated, keeps drinks cold for 24 hours.", Stock = 50,
                Options = new() { ["COLOR"] = new[] { "Black", "Blue", "Green" } },
                Specs = new() { ["MATERIAL"] = "Metal", ["CONDITION"] = "New" }
            },
            new()
            {
                Name = "Building Blocks Set (500 pcs)", Category = "Toys & Games", Brand = "Prime Choice", Price = 3499m,
                Summary = "Creative building set for ages 6+.", Stock = 20,
                Specs = new() { ["MATERIAL"] = "Plastic", ["CONDITION"] = "New" }
            }
        }
    };

    // ------------------------------------------------------------------ deals & coupons site
    // A different kind of store: it does not sell a catalogue. It lists offers from other
    // merchants, with the listed stores kept as brands.
    private static StoreTypePreset DealsAndCoupons() => new()
    {
        Key = "deals",
        Name = "Deals & Coupons Site",
        Description =
            "List discount codes, deals and cashback from other stores. Visitors reveal codes and go to the store through your affiliate links.",
        Icon = "heroicons-outline:ticket",
        BrandLabel = "Store",
        ProductLabel = "Deal",
        DefaultProductType = "Service",

        Features = StoreTypePreset.NotSelling("Deals", "Brands"),
        PaymentMethods = new List<string>(),

        Categories = new List<PresetCategory>
        {
            PresetCategory.CI("Fashion", "heroicons-outline:sparkles"),
            PresetCategory.CI("Electronics", "heroicons-outline:desktop-computer"),
            PresetCategory.CI("Food & Dining", "heroicons-outline:cake"),
            PresetCategory.CI("Travel", "heroicons-outline:globe"),
            PresetCategory.CI("Beauty & Health", "heroicons-outline:heart"),
            PresetCategory.CI("Home & Garden", "heroicons-outline:home"),
            PresetCategory.CI("Sports & Fitness", "heroicons-outline:lightning-bolt"),
            PresetCategory.CI("Kids & Toys", "heroicons-outline:puzzle"),
            PresetCategory.CI("Education", "heroicons-outline:academic-cap"),
            PresetCategory.CI("Entertainment", "heroicons-outline:film")
        },

        Stores = new List<PresetStore>
        {
            new("Urban Threads", "https://example.com/urban-threads", "Fashion", "Everyday clothing and footwear for men and women."),
            new("GadgetHub", "https://example.com/gadgethub", "Electronics", "Phones, laptops and accessories."),
            new("FreshBite", "https://example.com/freshbite", "Food & Dining", "Food delivery from local restaurants."),
            new("TravelNest", "https://example.com/travelnest", "Travel", "Hotels, flights and holiday packages.", false),
            new("GlowUp Beauty", "https://example.com/glowup", "Beauty & Health", "Skincare, makeup and fragrances.", false),
            new("HomeNest", "https://example.com/homenest", "Home & Garden", "Furniture, decor and kitchenware.", false),
            new("FitPro Sports", "https://example.com/fitpro", "Sports & Fitness", "Sportswear, equipment and supplements.", false),
            new("LearnSmart", "https://example.com/learnsmart", "Education", "Online courses and certifications.", false)
        },

        SampleOffers = new List<PresetOffer>
        {
            new("Urban Threads", "20% off your first order", "Code", "WELCOME20", "20% OFF", 20, "Percentage", 30, true, false, true, "New customers only. Minimum order Rs 2,000."),
            new("Urban Threads", "Up to 50% off the summer sale", "Deal", null, "UP TO 50% OFF", 50, "Percentage", 14),
            new("GadgetHub", "Rs 1,500 off phones over Rs 30,000", "Code", "PHONE1500", "Rs 1,500 OFF", 1500, "Fixed", 21, true, true, true),
            new("GadgetHub", "Free delivery on all accessories", "FreeShipping", null, "FREE DELIVERY", null, null, 60),
            new("FreshBite", "30% off your next 3 orders", "Code", "HUNGRY30", "30% OFF", 30, "Percentage", 7, true, false, true, "Up to Rs 400 per order."),
            new("FreshBite", "Free delivery on orders above Rs 999", "FreeShipping", null, "FREE DELIVERY", null, null, 30),
            new("TravelNest", "Extra 10% off hotel bookings", "Code", "STAY10", "10% OFF", 10, "Percentage", 45),
            new("TravelNest", "5% cashback on flights", "Cashback", null, "5% CASHBACK", 5, "Percentage", 30),
            new("GlowUp Beauty", "Buy 2 get 1 free on skincare", "Deal", null, "BUY 2 GET 1", null, null, 20),
            new("HomeNest", "15% off furniture", "Code", "HOME15", "15% OFF", 15, "Percentage", 25, false, false, false),
            new("FitPro Sports", "Rs 500 off orders over Rs 5,000", "Code", "FIT500", "Rs 500 OFF", 500, "Fixed", 10, true, true, false),
            new("LearnSmart", "40% off annual plans", "Code", "LEARN40", "40% OFF", 40, "Percentage", 40, true, false, true)
        }
    };

    // ------------------------------------------------------------------ custom
    private static StoreTypePreset Custom() => new()
    {
        Key = "custom",
        Name = "Start from scratch",
        Description = "An empty catalog. Pick the features you need and add your own categories and options.",
        Icon = "heroicons-outline:adjustments",
        Units = new List<string> { "pcs", "kg", "g", "L", "ml", "set", "pack", "pair" },
        Features = StoreTypePreset.FeatureSet("Variants", "Brands", "Inventory", "Reviews", "Coupons", "Shipping", "Taxes"),
        Shipping = new List<PresetShipping> { Standard }
    };
}
