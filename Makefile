# Builds the compiler and the desktop window, and runs every test: make test
.PHONY: build test

build:
	dotnet build src/Quetzal/Quetzal.csproj

test: build/wabt/node_modules/wabt
	dotnet test tests/Quetzal.Tests/Quetzal.Tests.csproj

build/wabt/node_modules/wabt:
	npm install --prefix build/wabt wabt@1.0.39
