global using static CreateSections.CreateSectionsWindow;
